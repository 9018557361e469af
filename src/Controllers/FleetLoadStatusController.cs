/*
 * Serves a fleet dashboard over HTTP: each action reads the vehicle, load, diesel, budget and
 * maintenance tables with Dapper and returns JSON built from anonymous objects or DTOs. The report
 * action first selects own-fleet trucks, then runs seven background tasks on separate connections,
 * joins their per-registration results in memory and derives per-vehicle rows, per-group totals
 * and an overall summary. The truck-loads, truck-maintenance and truck-diesel actions give detail
 * for one vehicle, and the diesel one traces odometer distance and km per litre across fill
 * cycles. The trends action builds a 12-month history, a day-by-day trajectory for one month and
 * linear month-end projections. The actions share only the injected connection factory, and every
 * action turns an exception inside its try block into HTTP 500 carrying the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// With the [controller] token, the routes of every action sit under api/FleetLoadStatus.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class FleetLoadStatusController : ControllerBase
    {
        /// <summary>
        /// This is the controller's only shared state. Every action, and every background task in
        /// GetReport, calls CreateConnection for a connection of its own, so no connection is used
        /// by two queries running at the same time.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// ASP.NET Core supplies the factory through dependency injection when it creates the
        /// controller for a request.
        /// </summary>
        public FleetLoadStatusController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Returns two lookup lists, operations groups and own-fleet trucks, read one after the
        /// other on one connection and sent back together in a single response.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // The using declaration disposes the connection when the method returns, on both the
            // success path and the error path.
            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // Opening inside the try turns a failed open into the 500 response. Once the
                // connection is open, Dapper leaves it open for both queries instead of opening
                // and closing it per query.
                connection.Open();
                
                // A null SUSPENDED counts as not suspended. Groups whose trimmed description is
                // blank or reads 'unassigned' in any letter case are left out, so these rows agree
                // with the group conditions the truck query and the report apply.
                const string groupsSql = @"
                    SELECT 
                        CODE AS Code, 
                        DESCRIPTION AS Name 
                    FROM vehgroups 
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                      AND DESCRIPTION IS NOT NULL AND TRIM(DESCRIPTION) <> ''
                      AND LOWER(TRIM(DESCRIPTION)) != 'unassigned'
                    ORDER BY DESCRIPTION ASC";

                // Dapper matches the aliases Code and Name to LookupDto properties by name; a
                // renamed alias leaves the property at its default without an error.
                var groups = (await connection.QueryAsync<LookupDto>(groupsSql)).ToList();

                // Selectively load only required vehicle lookups (Own Fleet, operational group exists, active or recently active)
                const string trucksSql = @"
                    SELECT 
                        t.REGISTRATIONO AS RegNo, 
                        COALESCE(t.FLEETNO, t.REGISTRATIONO) AS FleetNo,
                        '999999' AS CompanyCode,
                        'OWN FLEET' AS CompanyName,
                        t.VEHGROUP AS VehGroup
                    FROM truckinfo t
                    JOIN vehgroups vg ON t.VEHGROUP = vg.CODE
                    WHERE t.CRNUMBER = '999999'
                      AND t.REGISTRATIONO IS NOT NULL AND t.REGISTRATIONO <> '' AND UPPER(TRIM(t.REGISTRATIONO)) NOT IN (SELECT UPPER(TRIM(REGISTRATIONNO)) FROM trailerainfo WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != '')
                      AND vg.DESCRIPTION IS NOT NULL AND TRIM(vg.DESCRIPTION) <> ''
                      AND LOWER(TRIM(vg.DESCRIPTION)) != 'unassigned'
                      AND (
                          (COALESCE(t.SUSPENDED, 'N') != 'Y' AND t.SUSPENDEDDATE IS NULL)
                          OR t.REGISTRATIONO IN (SELECT REGNO FROM loadcons WHERE LOADEDDATE >= DATE_SUB(CURDATE(), INTERVAL 60 DAY))
                          OR t.REGISTRATIONO IN (SELECT HORSEREGNO FROM dieseltrans WHERE ORDERDATE >= DATE_SUB(CURDATE(), INTERVAL 60 DAY))
                      )
                    ORDER BY t.FLEETNO ASC, t.REGISTRATIONO ASC";

                // Beyond the note above the query, a registration is dropped when it also appears,
                // trimmed and upper-cased, in trailerainfo. A suspended truck is kept only if it
                // has a load or a diesel order within 60 days of the database's current date.
                // CompanyCode and CompanyName are fixed literals and are not read from the truck
                // row.
                var trucks = (await connection.QueryAsync<VehicleLookupDto>(trucksSql)).ToList();

                // Groups and trucks go out together in one object, so one request fills both
                // lists.
                return Ok(new
                {
                    Groups = groups,
                    Trucks = trucks
                });
            }
            catch (Exception ex)
            {
                // The exception message is passed to the caller in the error field, next to a
                // fixed description of the failed step.
                return StatusCode(500, new { message = "Failed to fetch lookups", error = ex.Message });
            }
        }

        /// <summary>
        /// Builds the main report for a date range: one row per own-fleet truck with load counts,
        /// revenue, diesel, surplus, fuel consumption, budget comparison, the latest in-transit
        /// load and in-progress maintenance, plus per-group and overall totals. The steps run in
        /// order: vehicle query, parallel aggregations, then in-memory assembly.
        /// </summary>
        [HttpGet("report")]
        public async Task<IActionResult> GetReport(
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? companyCode = null,
            [FromQuery] string? vehGroup = null,
            [FromQuery] string? regNo = null)
        {
            // Today is read once, so both defaults refer to the same day.
            var currentDate = DateTime.Today;
            // With no start, the period opens on the first of the current month. .Date drops any
            // time the caller sent, so a start with a time of day still covers that whole day.
            var start = startDate?.Date ?? new DateTime(currentDate.Year, currentDate.Month, 1);
            // With no end, the period closes today. Calling with neither date on day 15 of a month
            // covers day 1 to day 15.
            var end = endDate?.Date ?? currentDate;
            // Reversed dates are swapped rather than rejected: a start on day 20 and an end on day
            // 5 become day 5 to day 20.
            if (start > end)
            {
                var temp = start;
                start = end;
                end = temp;
            }

            // This is the last second of the end day, used as the inclusive upper bound for
            // timestamp columns; an end on day 31 gives day 31 at 23:59:59.
            var endOfDay = end.Date.AddDays(1).AddSeconds(-1);
            // Inclusive day count: day 1 to day 15 gives 14 + 1 = 15. After the swap, start never
            // exceeds end, so the value is at least 1. It divides the surplus into a daily average
            // and scales the budget.
            var daysInPeriod = Math.Max(1, (end - start).Days + 1);
            // This is the length of the start date's month, e.g. 31 for a 31-day month. The budget
            // is also read for that month, so a range crossing a month boundary is still prorated
            // against the start month.
            var daysInMonth = DateTime.DaysInMonth(start.Year, start.Month);

            // Any exception from the vehicle query, or from a background task that faults, reaches
            // the catch at the end and becomes a 500 response.
            try
            {
                // Used only for the vehicle query; the background tasks below create connections
                // of their own.
                using var connection = _dbConnectionFactory.CreateConnection();
                connection.Open();

                // STEP 1: Base vehicle query (with filters)
                var whereClauses = new List<string>
                {
                    "t.CRNUMBER = '999999'",
                    "t.REGISTRATIONO IS NOT NULL AND t.REGISTRATIONO <> '' AND UPPER(TRIM(t.REGISTRATIONO)) NOT IN (SELECT UPPER(TRIM(REGISTRATIONNO)) FROM trailerainfo WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != '')",
                    "t.VEHGROUP IS NOT NULL",
                    "TRIM(t.VEHGROUP) <> ''",
                    "vg.DESCRIPTION IS NOT NULL",
                    "TRIM(vg.DESCRIPTION) <> ''",
                    "LOWER(TRIM(vg.DESCRIPTION)) != 'unassigned'"
                };
                // DynamicParameters lets each optional filter add its value alongside its own
                // where clause, one at a time.
                var baseParameters = new DynamicParameters();
                baseParameters.Add("StartDateOnly", start);
                baseParameters.Add("EndDateOnly", endOfDay);

                // A blank value, or "ALL" in any case and with surrounding spaces, means no group
                // filter. Any other value is trimmed and compared both with the group code as text
                // and with the group description, so either form selects the group.
                if (!string.IsNullOrWhiteSpace(vehGroup) && vehGroup.Trim().ToUpper() != "ALL")
                {
                    whereClauses.Add("(CAST(t.VEHGROUP AS CHAR) = @VehGroup OR vg.DESCRIPTION = @VehGroup)");
                    baseParameters.Add("VehGroup", vehGroup.Trim());
                }
                // The same "ALL" convention applies here. Otherwise the trimmed registration is
                // compared with REGISTRATIONO as stored.
                if (!string.IsNullOrWhiteSpace(regNo) && regNo.Trim().ToUpper() != "ALL")
                {
                    whereClauses.Add("t.REGISTRATIONO = @RegNo");
                    baseParameters.Add("RegNo", regNo.Trim());
                }

                // All clauses are joined with AND. The list holds only fixed text; caller input
                // reaches the query only through the @VehGroup and @RegNo parameters.
                var whereSql = string.Join(" AND ", whereClauses);

                // The inner join to vehgroups drops trucks without a matching group, while the
                // left joins keep trucks that have no subgeneralinfo or costgroups row. FleetNo
                // falls back to the registration when it is null or empty. CompanyName falls back
                // to the company number, then to 'Other'.
                var vehSql = $@"
                    SELECT 
                        t.REGISTRATIONO AS RegNo,
                        COALESCE(NULLIF(t.FLEETNO, ''), t.REGISTRATIONO) AS FleetNo,
                        COALESCE(t.CRNUMBER, '') AS CompanyCode,
                        COALESCE(s.CRNAME, t.CRNUMBER, 'Other') AS CompanyName,
                        t.VEHGROUP AS VehGroupCode,
                        vg.DESCRIPTION AS OperationsGroup,
                        t.COSTGROUP AS CostCode,
                        COALESCE(cg.DESCRIPTION, '') AS CostGroupName,
                        COALESCE(t.SUSPENDED, 'N') AS Suspended,
                        t.SUSPENDEDDATE AS SuspendedDate
                    FROM truckinfo t
                    JOIN vehgroups vg ON t.VEHGROUP = vg.CODE
                    LEFT JOIN subgeneralinfo s ON t.CRNUMBER = s.CRNUMBER
                    LEFT JOIN costgroups cg ON t.COSTGROUP = cg.CODE
                    WHERE {whereSql}
                    ORDER BY t.FLEETNO ASC, t.REGISTRATIONO ASC";

                // Rows arrive ordered by fleet number, then registration, and that order carries
                // through to the Vehicles list in the response.
                var trucks = (await connection.QueryAsync<TruckMasterDto>(vehSql, baseParameters)).ToList();
                // The distinct non-blank registrations become the IN @RegNos list of every
                // background query; Dapper expands the list into one parameter per element.
                var regNos = trucks.Select(t => t.RegNo).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct().ToList();
                // Fleet numbers are used only by the maintenance query, which matches schedules by
                // either identifier.
                var fleetNos = trucks.Select(t => t.FleetNo).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().ToList();

                // With no trucks, the response keeps its usual three parts but empty, and none of
                // the background queries run.
                if (trucks.Count == 0 || regNos.Count == 0)
                {
                    // The summary still carries the period bounds and day counts, so the dates the
                    // caller sees match those a full report would use.
                    return Ok(new
                    {
                        Summary = new FleetLoadStatusSummaryDto { TotalVehicles = 0, StartDate = start, EndDate = end, DaysInPeriod = daysInPeriod, DaysInMonth = daysInMonth },
                        OperationsGroups = new List<FleetOperationsGroupSummaryDto>(),
                        Vehicles = new List<FleetLoadStatusRowDto>()
                    });
                }

                // STEP 2: Secondary aggregations executed in parallel with separate connections
                var budgetTask = Task.Run(async () =>
                {
                    // Reads the budget rows of the start date's month and keys them by cost code.
                    // Without an explicit Open, Dapper opens and closes this connection around the
                    // query. Two rows with the same cost code in one month make ToDictionary
                    // throw, which fails the whole report.
                    using var conn = _dbConnectionFactory.CreateConnection();
                    const string sql = @"
                        SELECT 
                            monthno AS MonthNo,
                            yearno AS YearNo,
                            costcode AS CostCode,
                            revenuetotal AS RevenueTotal,
                            surplustotal AS SurplusTotal,
                            dayaveragetotal AS DayAverageTotal,
                            dayfirstwarning AS DayFirstWarning,
                            daysecondwarning AS DaySecondWarning
                        FROM budgets_ownfleet
                        WHERE yearno = @Year AND monthno = @Month";

                    // The budget month is always the start date's year and month, even when the
                    // range reaches into later months.
                    var raw = await conn.QueryAsync<OwnFleetBudgetDto>(sql, new { Year = start.Year, Month = start.Month });
                    return raw.ToDictionary(x => x.CostCode, x => x);
                });

                var loadsTask = Task.Run(async () =>
                {
                    using var conn = _dbConnectionFactory.CreateConnection();
                    // Per registration: OffloadedCount counts loads that are offloaded or
                    // invoiced. InTransitCount counts loaded loads that are neither.
                    // DocsOutstandingCount counts offloaded loads with no received, scanned or
                    // invoiced flag. TotalKm takes the odometer difference when both readings are
                    // positive and under 50,000 apart, otherwise TOTALKILO, kmstotal or kms in
                    // that order. Readings of 120000 and 120450 give 450, while a 60,000 gap falls
                    // through to TOTALKILO. A load counts only if its LOADEDDATE falls in the
                    // period.
                    const string sql = @"
                        SELECT 
                            l.REGNO AS RegNo,
                            SUM(CASE WHEN COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y' THEN 1 ELSE 0 END) AS OffloadedCount,
                            SUM(CASE WHEN COALESCE(l.LOADED, 'N') = 'Y' AND COALESCE(l.OFFLOADED, 'N') != 'Y' AND COALESCE(l.CINVOICED, 'N') != 'Y' THEN 1 ELSE 0 END) AS InTransitCount,
                            SUM(CASE 
                                WHEN (COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
                                 AND COALESCE(l.RECEIVED, 'N') != 'Y' 
                                 AND COALESCE(l.FILESCANNED, 'N') != 'Y' 
                                 AND COALESCE(l.CINVOICED, 'N') != 'Y' 
                                THEN 1 ELSE 0 
                            END) AS DocsOutstandingCount,
                            SUM(COALESCE(l.CINVSUBT, 0)) AS Revenue,
                            SUM(CASE 
                                WHEN l.KILOOFFLOAD > l.KILOREADING AND l.KILOREADING > 0 AND (l.KILOOFFLOAD - l.KILOREADING) < 50000 
                                THEN (l.KILOOFFLOAD - l.KILOREADING)
                                WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                                WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                                WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                                ELSE 0 
                            END) AS TotalKm
                        FROM loadcons l
                        WHERE l.REGNO IN @RegNos
                          AND COALESCE(l.CANCEL, 'N') != 'Y'
                          AND (COALESCE(l.LOADED, 'N') = 'Y' OR COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
                          AND l.LOADEDDATE >= @StartDateOnly AND l.LOADEDDATE <= @EndDateOnly
                        GROUP BY l.REGNO";

                    var raw = await conn.QueryAsync<LoadsAggDto>(sql, new { RegNos = regNos, StartDateOnly = start, EndDateOnly = endOfDay });
                    // A null registration becomes the key "". The case-insensitive comparer lets a
                    // truck whose registration differs only in letter case still find its
                    // aggregate.
                    return raw.ToDictionary(x => x.RegNo ?? "", x => x, StringComparer.OrdinalIgnoreCase);
                });

                var notLoadedPlannedTask = Task.Run(async () =>
                {
                    using var conn = _dbConnectionFactory.CreateConnection();
                    // Counts loads still waiting to be loaded: not cancelled, and not loaded,
                    // offloaded or invoiced. The period is tested on ALLOCATEDDATE, or on
                    // LOADCREATE only when there is no allocation date. So a load created before
                    // the period still counts if its allocation falls inside it.
                    const string sql = @"
                        SELECT 
                            l.REGNO AS RegNo,
                            COUNT(l.LOADCONNO) AS NotLoadedCount
                        FROM loadcons l
                        WHERE l.REGNO IN @RegNos
                          AND COALESCE(l.CANCEL, 'N') != 'Y'
                          AND (COALESCE(l.ALLOCATED, 'N') = 'Y' OR COALESCE(l.LOADED, 'N') = 'N')
                          AND COALESCE(l.LOADED, 'N') != 'Y'
                          AND COALESCE(l.OFFLOADED, 'N') != 'Y'
                          AND COALESCE(l.CINVOICED, 'N') != 'Y'
                          AND (
                              (l.ALLOCATEDDATE >= @StartDateOnly AND l.ALLOCATEDDATE <= @EndDateOnly)
                              OR (l.ALLOCATEDDATE IS NULL AND l.LOADCREATE >= @StartDateOnly AND l.LOADCREATE <= @EndDateOnly)
                          )
                        GROUP BY l.REGNO";

                    var raw = await conn.QueryAsync<NotLoadedAggDto>(sql, new { RegNos = regNos, StartDateOnly = start, EndDateOnly = endOfDay });
                    // Only the count is kept, keyed by registration with the same case-insensitive
                    // comparer as the other dictionaries.
                    return raw.ToDictionary(x => x.RegNo ?? "", x => x.NotLoadedCount, StringComparer.OrdinalIgnoreCase);
                });

                var inTransitLoadsTask = Task.Run(async () =>
                {
                    using var conn = _dbConnectionFactory.CreateConnection();
                    // Filled by whichever of the three queries below succeeds first. All three
                    // select the same in-transit loads, newest loaded first, and differ only in
                    // how they read the contract columns.
                    List<InTransitLoadDto> inTransitLoads;
                    // MySQL query with composite contracts key and fallback if max_drive_time column is missing
                    const string sql = @"
                        SELECT 
                            l.LOADCONNO AS LoadConNo,
                            l.REGNO AS RegNo,
                            l.LOADEDDATE AS LoadedDate,
                            l.LOADINGST AS LoadingSt,
                            l.LOADINGET AS LoadingEt,
                            l.LOADCREATE AS LoadCreate,
                            l.CONTRACTNO AS ContractNo,
                            COALESCE(c.CONTRACTNAME, CAST(l.CONTRACTNO AS CHAR)) AS ContractName,
                            COALESCE(c.maxdrivetime, '00:00') AS MaxTravelTime,
                            COALESCE(c.maxdrivetime, '') AS MaxDriveTime,
                            COALESCE(c.fuel_consumption, 0.0) AS FuelConsumption
                        FROM loadcons l
                        LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                        WHERE l.REGNO IN @RegNos
                          AND COALESCE(l.CANCEL, 'N') != 'Y'
                          AND COALESCE(l.LOADED, 'N') = 'Y'
                          AND COALESCE(l.OFFLOADED, 'N') != 'Y'
                          AND COALESCE(l.CINVOICED, 'N') != 'Y'
                          AND l.LOADEDDATE >= @StartDateOnly AND l.LOADEDDATE <= @EndDateOnly
                        ORDER BY l.LOADEDDATE DESC, l.LOADCONNO DESC";

                    // The first attempt reads contract time limits and fuel targets from the
                    // contracts table.
                    try
                    {
                        // Only an error whose message contains "Unknown column" moves on to the
                        // second query. Any other error leaves the task faulted and fails the
                        // report.
                        inTransitLoads = (await conn.QueryAsync<InTransitLoadDto>(sql, new { RegNos = regNos, StartDateOnly = start, EndDateOnly = endOfDay })).ToList();
                    }
                    catch (Exception ex) when (ex.Message.Contains("Unknown column", StringComparison.OrdinalIgnoreCase))
                    {
                        // Retry safe fallback query excluding fuel_consumption and maxdrivetime defaults
                        const string fallbackSql = @"
                            SELECT 
                                l.LOADCONNO AS LoadConNo,
                                l.REGNO AS RegNo,
                                l.LOADEDDATE AS LoadedDate,
                                l.LOADINGST AS LoadingSt,
                                l.LOADINGET AS LoadingEt,
                                l.LOADCREATE AS LoadCreate,
                                l.CONTRACTNO AS ContractNo,
                                COALESCE(c.CONTRACTNAME, CAST(l.CONTRACTNO AS CHAR)) AS ContractName,
                                '00:00' AS MaxTravelTime,
                                '' AS MaxDriveTime,
                                0.0 AS FuelConsumption
                            FROM loadcons l
                            LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                            WHERE l.REGNO IN @RegNos
                              AND COALESCE(l.CANCEL, 'N') != 'Y'
                              AND COALESCE(l.LOADED, 'N') = 'Y'
                              AND COALESCE(l.OFFLOADED, 'N') != 'Y'
                              AND COALESCE(l.CINVOICED, 'N') != 'Y'
                              AND l.LOADEDDATE >= @StartDateOnly AND l.LOADEDDATE <= @EndDateOnly
                            ORDER BY l.LOADEDDATE DESC, l.LOADCONNO DESC";

                        // The second query drops maxdrivetime and fuel_consumption but keeps the
                        // contracts join for names. Any error here, whatever its message, leads to
                        // the third query.
                        try
                        {
                            inTransitLoads = (await conn.QueryAsync<InTransitLoadDto>(fallbackSql, new { RegNos = regNos, StartDateOnly = start, EndDateOnly = endOfDay })).ToList();
                        }
                        catch
                        {
                            // Fallback handling if contracts composite is missing
                            const string ultraFallbackSql = @"
                                SELECT 
                                    l.LOADCONNO AS LoadConNo,
                                    l.REGNO AS RegNo,
                                    l.LOADEDDATE AS LoadedDate,
                                    l.LOADINGST AS LoadingSt,
                                    l.LOADINGET AS LoadingEt,
                                    l.LOADCREATE AS LoadCreate,
                                    l.CONTRACTNO AS ContractNo,
                                    CAST(l.CONTRACTNO AS CHAR) AS ContractName,
                                    '00:00' AS MaxTravelTime,
                                    '' AS MaxDriveTime,
                                    0.0 AS FuelConsumption
                                FROM loadcons l
                                WHERE l.REGNO IN @RegNos
                                  AND COALESCE(l.CANCEL, 'N') != 'Y'
                                  AND COALESCE(l.LOADED, 'N') = 'Y'
                                  AND COALESCE(l.OFFLOADED, 'N') != 'Y'
                                  AND COALESCE(l.CINVOICED, 'N') != 'Y'
                                  AND l.LOADEDDATE >= @StartDateOnly AND l.LOADEDDATE <= @EndDateOnly
                                ORDER BY l.LOADEDDATE DESC, l.LOADCONNO DESC";

                            // The third query reads no contracts table and shows the contract
                            // number as the name. An error here faults the task and fails the
                            // report.
                            inTransitLoads = (await conn.QueryAsync<InTransitLoadDto>(ultraFallbackSql, new { RegNos = regNos, StartDateOnly = start, EndDateOnly = endOfDay })).ToList();
                        }
                    }

                    // Rows come newest first, so the first row seen for a registration is its most
                    // recent in-transit load, and that is the one kept; countDict counts every
                    // row. A truck with loads on day 3 and day 9 keeps the day-9 load and a count
                    // of 2.
                    var dict = new Dictionary<string, InTransitLoadDto>(StringComparer.OrdinalIgnoreCase);
                    var countDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var load in inTransitLoads)
                    {
                        // Rows without a registration are skipped, so they appear in neither
                        // dictionary.
                        if (!string.IsNullOrWhiteSpace(load.RegNo))
                        {
                            if (!dict.ContainsKey(load.RegNo))
                            {
                                dict[load.RegNo] = load;
                            }
                            countDict[load.RegNo] = countDict.GetValueOrDefault(load.RegNo, 0) + 1;
                        }
                    }
                    // A named tuple returns both dictionaries from one task; they are unpacked
                    // after WhenAll.
                    return (Dict: dict, CountDict: countDict);
                });

                var dieselTask = Task.Run(async () =>
                {
                    using var conn = _dbConnectionFactory.CreateConnection();
                    // Per truck, this returns the number of orders, plus cost and litres taken
                    // from invoiced figures when INVOICED is 'Y' and from ordered figures
                    // otherwise. It also returns the lowest and highest positive odometer readings
                    // in the period; the NULL in the CASE keeps zero readings out of MIN and MAX.
                    const string sql = @"
                        SELECT 
                            d.HORSEREGNO AS RegNo,
                            COUNT(d.ODERNO) AS DieselOrderCount,
                            SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END) AS DieselCost,
                            SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END) AS DieselLiters,
                            MIN(CASE WHEN d.ODOREADING > 0 THEN d.ODOREADING ELSE NULL END) AS MinOdo,
                            MAX(CASE WHEN d.ODOREADING > 0 THEN d.ODOREADING ELSE NULL END) AS MaxOdo
                        FROM dieseltrans d
                        WHERE d.HORSEREGNO IN @RegNos
                          AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                          AND d.ORDERDATE >= @StartDateOnly AND d.ORDERDATE <= @EndDateOnly
                        GROUP BY d.HORSEREGNO";

                    // Materialized to a list because it is read twice: once to pick the
                    // registrations needing an earlier reading, and once for the merge.
                    var list = (await conn.QueryAsync<DieselAggDto>(sql, new { RegNos = regNos, StartDateOnly = start, EndDateOnly = end })).ToList();

                    // Also query the true previous odometer for each truck separately using the safe join pattern
                    var regsWithPurchases = list.Where(x => x.DieselOrderCount > 0 && !string.IsNullOrWhiteSpace(x.RegNo)).Select(x => x.RegNo).Distinct().ToList();
                    var prevOdoDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Only trucks with at least one order in the period look for an earlier
                    // reading; when there are none, the extra query is skipped.
                    if (regsWithPurchases.Count > 0)
                    {
                        try
                        {
                            // For each truck, the query finds the start of its in-period orders,
                            // then the latest earlier date with a positive odometer reading, then
                            // the highest order number on that date, and returns that order's
                            // reading. If the first in-period order is on day 5 and an earlier
                            // readable order on day 1 shows 100200, PrevOdo is 100200.
                            const string prevSql = @"
                                SELECT dt.HORSEREGNO AS RegNo, dt.ODOREADING AS PrevOdo
                                FROM dieseltrans dt
                                INNER JOIN (
                                    SELECT d_outer.HORSEREGNO, MAX(d_outer.ODERNO) AS MaxPrevOrderNo
                                    FROM dieseltrans d_outer
                                    INNER JOIN (
                                        SELECT HORSEREGNO, MIN(ORDERDATE) as MinDate, MIN(ODERNO) as MinOrderNo
                                        FROM dieseltrans
                                        WHERE HORSEREGNO IN @RegNos
                                          AND COALESCE(CANCELORDER, 'N') != 'Y'
                                          AND ORDERDATE >= @StartDateOnly AND ORDERDATE <= @EndDateOnly
                                        GROUP BY HORSEREGNO
                                    ) first_orders ON d_outer.HORSEREGNO = first_orders.HORSEREGNO
                                    INNER JOIN (
                                        SELECT d_sub.HORSEREGNO, MAX(d_sub.ORDERDATE) AS MaxDate
                                        FROM dieseltrans d_sub
                                        INNER JOIN (
                                            SELECT HORSEREGNO, MIN(ORDERDATE) as MinDate, MIN(ODERNO) as MinOrderNo
                                            FROM dieseltrans
                                            WHERE HORSEREGNO IN @RegNos
                                              AND COALESCE(CANCELORDER, 'N') != 'Y'
                                              AND ORDERDATE >= @StartDateOnly AND ORDERDATE <= @EndDateOnly
                                            GROUP BY HORSEREGNO
                                        ) fo ON d_sub.HORSEREGNO = fo.HORSEREGNO
                                        WHERE COALESCE(d_sub.CANCELORDER, 'N') != 'Y'
                                          AND d_sub.ODOREADING > 0
                                          AND (d_sub.ORDERDATE < fo.MinDate OR (d_sub.ORDERDATE = fo.MinDate AND d_sub.ODERNO < fo.MinOrderNo))
                                        GROUP BY d_sub.HORSEREGNO
                                    ) latest_date ON d_outer.HORSEREGNO = latest_date.HORSEREGNO AND d_outer.ORDERDATE = latest_date.MaxDate
                                    WHERE COALESCE(d_outer.CANCELORDER, 'N') != 'Y'
                                      AND d_outer.ODOREADING > 0
                                      AND (d_outer.ORDERDATE < first_orders.MinDate OR (d_outer.ORDERDATE = first_orders.MinDate AND d_outer.ODERNO < first_orders.MinOrderNo))
                                    GROUP BY d_outer.HORSEREGNO
                                ) latest_prev ON dt.HORSEREGNO = latest_prev.HORSEREGNO AND dt.ODERNO = latest_prev.MaxPrevOrderNo
                                WHERE COALESCE(dt.CANCELORDER, 'N') != 'Y' AND dt.ODOREADING > 0";
                            // Dapper fills the value tuple by column position, so RegNo must stay
                            // first and PrevOdo second in the select list.
                            var prevOdoData = await conn.QueryAsync<(string RegNo, int PrevOdo)>(prevSql, new { RegNos = regsWithPurchases, StartDateOnly = start, EndDateOnly = end });
                            foreach (var po in prevOdoData)
                            {
                                // Blank registrations and non-positive readings are ignored; a
                                // repeated registration keeps the last value read.
                                if (!string.IsNullOrWhiteSpace(po.RegNo) && po.PrevOdo > 0)
                                {
                                    prevOdoDict[po.RegNo] = po.PrevOdo;
                                }
                            }
                        }
                        catch { /* ignore if query fails */ }
                    }

                    // Merge prevOdo back into the list
                    foreach (var item in list)
                    {
                        // Trucks with no earlier reading keep PrevOdo unset, and the distance step
                        // then falls back to the lowest reading in the period.
                        if (item.RegNo != null && prevOdoDict.TryGetValue(item.RegNo, out var po))
                        {
                            item.PrevOdo = po;
                        }
                    }

                    // Keyed case-insensitively, with "" standing for a null registration.
                    return list.ToDictionary(x => x.RegNo ?? "", x => x, StringComparer.OrdinalIgnoreCase);
                });

                var avgFuelConsTask = Task.Run(async () =>
                {
                    using var conn = _dbConnectionFactory.CreateConnection();
                    // Averages the contract fuel target over the truck's active loads in the
                    // period, one value per load row. A contract used for three loads therefore
                    // weighs three times as much as one used once. Contracts with no target or a
                    // zero target are left out.
                    const string sql = @"
                        SELECT 
                            l.REGNO AS RegNo,
                            ROUND(AVG(c.fuel_consumption), 2) AS AvgFuelConsumption
                        FROM loadcons l
                        INNER JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                        WHERE l.REGNO IN @RegNos
                          AND COALESCE(l.CANCEL, 'N') != 'Y'
                          AND (COALESCE(l.LOADED, 'N') = 'Y' OR COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
                          AND l.LOADEDDATE >= @StartDateOnly AND l.LOADEDDATE <= @EndDateOnly
                          AND c.fuel_consumption IS NOT NULL
                          AND c.fuel_consumption > 0
                        GROUP BY l.REGNO";

                    // If the query fails, the catch returns an empty dictionary, which means no
                    // contract targets; the report then falls back to the in-transit load's
                    // figure.
                    try
                    {
                        // Filled by column position, like the previous-odometer query; the value
                        // is already rounded to two places in SQL.
                        var raw = await conn.QueryAsync<(string RegNo, double AvgFuelConsumption)>(sql, new { RegNos = regNos, StartDateOnly = start, EndDateOnly = endOfDay });
                        return raw.ToDictionary(x => x.RegNo ?? "", x => x.AvgFuelConsumption, StringComparer.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    }
                });

                var maintenanceSchedulesTask = Task.Run(async () =>
                {
                    // Status is compared after upper-casing and turning spaces into underscores,
                    // so "In progress" and "IN_PROGRESS" match alike. Planned entries count only
                    // if their estimated start date, or their schedule date when there is none, is
                    // today or later. In-progress rows sort first, then by earliest known start,
                    // then by id.
                    using var conn = _dbConnectionFactory.CreateConnection();
                    // Fetch active/ongoing maintenance vehicles + planned vehicles sorted by earliest estimated start date
                    const string sql = @"
                        SELECT 
                            ms.autono AS Id,
                            ms.fleetno AS FleetNo,
                            ms.regno AS RegNo,
                            ms.vehicletype AS VehicleType,
                            ms.scheduledate AS ScheduleDate,
                            ms.servicetypeid AS ServiceTypeId,
                            ms.servicetypename AS ServiceTypeName,
                            ms.status AS Status,
                            ms.notes AS Notes,
                            ms.estimatedkilos AS EstimatedKilos,
                            ms.supplierid AS SupplierId,
                            ms.suppliername AS SupplierName,
                            ms.startat AS StartAt,
                            ms.endat AS EndAt,
                            ms.est_startat AS EstStartAt,
                            ms.est_endat AS EstEndAt,
                            ms.createddate AS CreatedDate
                        FROM maintenance_schedules ms
                        WHERE (ms.regno IN @RegNos OR ms.fleetno IN @FleetNos)
                          AND (
                              REPLACE(UPPER(COALESCE(ms.status, '')), ' ', '_') = 'IN_PROGRESS'
                              OR (
                                  REPLACE(UPPER(COALESCE(ms.status, '')), ' ', '_') = 'PLANNED'
                                  AND COALESCE(DATE(ms.est_startat), ms.scheduledate) >= CURRENT_DATE()
                              )
                          )
                        ORDER BY 
                            CASE WHEN REPLACE(UPPER(COALESCE(ms.status, '')), ' ', '_') = 'IN_PROGRESS' THEN 0 ELSE 1 END,
                            COALESCE(ms.startat, ms.est_startat, CAST(ms.scheduledate AS DATETIME), ms.createddate) ASC,
                            ms.autono ASC";

                    // Maintenance data is optional for the report: a failure is written to the
                    // console and an empty list is returned, so the rows simply show no
                    // maintenance.
                    try
                    {
                        var list = await conn.QueryAsync<MaintenanceScheduleItemDto>(sql, new { RegNos = regNos, FleetNos = fleetNos });
                        return list.ToList();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Warning: Failed to fetch maintenance schedules: " + ex.Message);
                        return new List<MaintenanceScheduleItemDto>();
                    }
                });

                // Waits for all seven tasks. If any task faulted, this await rethrows its
                // exception and the report returns 500. The budget, loads, not-loaded and
                // diesel-total tasks can fault this way, and so can the in-transit task after its
                // last fallback. The fuel-target and maintenance tasks swallow their own errors.
                await Task.WhenAll(budgetTask, loadsTask, notLoadedPlannedTask, inTransitLoadsTask, dieselTask, avgFuelConsTask, maintenanceSchedulesTask);
                // All tasks have finished at this point, so these awaits only unwrap results.
                var ownFleetBudget = await budgetTask;
                var loadsDict = await loadsTask;
                var notLoadedPlannedDict = await notLoadedPlannedTask;
                var inTransitResult = await inTransitLoadsTask;
                var inTransitDict = inTransitResult.Dict;
                var inTransitCountDict = inTransitResult.CountDict;
                var dieselDict = await dieselTask;
                var avgFuelConsDict = await avgFuelConsTask;
                var maintenanceSchedulesList = await maintenanceSchedulesTask;

                // Build fast lookup dictionary: "horse reg" to maintenance records
                var maintenanceDict = new Dictionary<string, List<MaintenanceScheduleItemDto>>(StringComparer.OrdinalIgnoreCase);
                // Each schedule is filed under its registration and, when different, also under
                // its fleet number, so a truck can find it by either. The same schedule may
                // therefore sit in two lists; the per-truck lookup below removes the duplicate by
                // Id.
                foreach (var item in maintenanceSchedulesList)
                {
                    if (!string.IsNullOrWhiteSpace(item.RegNo))
                    {
                        if (!maintenanceDict.TryGetValue(item.RegNo, out var list))
                        {
                            list = new List<MaintenanceScheduleItemDto>();
                            maintenanceDict[item.RegNo] = list;
                        }
                        list.Add(item);
                    }
                    if (!string.IsNullOrWhiteSpace(item.FleetNo) && !string.Equals(item.FleetNo, item.RegNo, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!maintenanceDict.TryGetValue(item.FleetNo, out var list))
                        {
                            list = new List<MaintenanceScheduleItemDto>();
                            maintenanceDict[item.FleetNo] = list;
                        }
                        list.Add(item);
                    }
                }

                // STEP 3: In-memory assembly & calculations
                var rows = new List<FleetLoadStatusRowDto>();
                // Captured once, so every row measures elapsed and remaining time against the same
                // instant.
                var now = DateTime.Now;

                // Rows are built in vehicle-query order. A truck skipped below appears nowhere,
                // neither in the group totals nor in the overall totals.
                foreach (var t in trucks)
                {
                    // A key missing from a dictionary leaves the out value at its default, null
                    // for DTOs and 0 for counts; the lines below turn those into zeros.
                    var regKey = t.RegNo;
                    loadsDict.TryGetValue(regKey, out var loadsAgg);
                    dieselDict.TryGetValue(regKey, out var dieselAgg);
                    notLoadedPlannedDict.TryGetValue(regKey, out var notLoadedPlanned);
                    inTransitDict.TryGetValue(regKey, out var inTransitLoad);
                    inTransitCountDict.TryGetValue(regKey, out var inTransitTrucksCount);

                    // Each figure falls back to zero when the truck has no aggregate row in the
                    // period.
                    var offLoaded = loadsAgg?.OffloadedCount ?? 0;
                    // When the loads aggregate has a row, its in-transit count is used, even if it
                    // is zero. The count of listed in-transit loads applies only when the truck
                    // has no aggregate row.
                    var inTransit = loadsAgg?.InTransitCount ?? inTransitTrucksCount;
                    var docsOut = loadsAgg?.DocsOutstandingCount ?? 0;
                    var notLoaded = notLoadedPlanned;
                    var rev = loadsAgg?.Revenue ?? 0m;
                    var km = loadsAgg?.TotalKm ?? 0;
                    var dieselOrders = dieselAgg?.DieselOrderCount ?? 0;
                    // The cast keeps the surplus arithmetic in decimal, alongside revenue.
                    var dieselCost = dieselAgg != null ? (decimal)dieselAgg.DieselCost : 0m;
                    var dieselLit = dieselAgg?.DieselLiters ?? 0;

                    // Hide Suspended vehicles if they have zero activity in the selected window
                    bool isSuspended = string.Equals(t.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) || t.SuspendedDate.HasValue;
                    // Kilometres and outstanding documents are not part of this activity test.
                    bool hasActivity = rev > 0m || offLoaded > 0 || inTransit > 0 || notLoaded > 0 || dieselOrders > 0;
                    
                    // A suspended truck with no activity is dropped. A suspended truck with
                    // activity stays and is flagged IsSuspended. Either a 'Y' flag or any
                    // suspension date marks a truck as suspended.
                    if (isSuspended && !hasActivity)
                    {
                        continue;
                    }

                    // Calculate distance: Prioritize bulk diesel records (prev purchase odo -> current purchase odo), else first odo in period
                    int prevOdo = dieselAgg != null && dieselAgg.PrevOdo.HasValue && dieselAgg.PrevOdo.Value > 0 && dieselAgg.MaxOdo.HasValue && dieselAgg.MaxOdo.Value > dieselAgg.PrevOdo.Value
                        ? dieselAgg.PrevOdo.Value
                        : dieselAgg?.MinOdo ?? 0;
                    // The start reading is PrevOdo when it is positive and below the highest
                    // reading; otherwise it is the lowest reading in the period. With PrevOdo
                    // 100200 and MaxOdo 103700 the distance is 3500. With no PrevOdo, MinOdo
                    // 101000 and MaxOdo 103700 give 2700. A single reading in the period makes
                    // MinOdo equal MaxOdo and gives 0.
                    double dieselDist = 0;
                    if (dieselAgg != null && dieselAgg.MaxOdo.HasValue && prevOdo > 0 && dieselAgg.MaxOdo.Value > prevOdo)
                    {
                        // Odometer distance replaces the load kilometres only when it is positive;
                        // otherwise the next step uses the summed load kilometres.
                        dieselDist = dieselAgg.MaxOdo.Value - prevOdo;
                    }

                    // Fallback to valid load telemetry distances
                    double distKm = dieselDist > 0 ? dieselDist : km;

                    // Surplus is revenue less diesel cost and may be negative. Revenue 50,000 and
                    // diesel 18,000 give 32,000, and over 15 days the average day surplus is
                    // 2,133.33. 3,500 km on 1,000 litres gives 3.5 km per litre; a zero distance
                    // or zero litres gives 0.
                    var surplus = rev - dieselCost;
                    
                    // Calculate avg day surplus over the selected period
                    decimal avgDaySurplus = daysInPeriod > 0 ? Math.Round(surplus / daysInPeriod, 2) : 0m;

                    // Fuel consumption calculation
                    var fuelCons = dieselLit > 0 && distKm > 0 ? (double)Math.Round(distKm / dieselLit, 2) : 0.0;

                    // Target fuel consumption from contracts
                    double? targetFuelCons = null;
                    // The contract average over the period wins. Only without it does the fuel
                    // target of the truck's latest in-transit load apply, and with neither the
                    // target stays null.
                    if (avgFuelConsDict.TryGetValue(regKey, out var contractFc) && contractFc > 0)
                    {
                        targetFuelCons = contractFc;
                    }
                    else if (inTransitLoad != null && inTransitLoad.FuelConsumption > 0)
                    {
                        targetFuelCons = Math.Round((double)inTransitLoad.FuelConsumption, 2);
                    }

                    // Fuel consumption is km per litre, so the truck is flagged when it achieves
                    // fewer km per litre than its target. A zero measured value or a missing
                    // target never raises the flag.
                    bool isFuelConsBelowTarget = targetFuelCons.HasValue && targetFuelCons.Value > 0 && fuelCons > 0 && fuelCons < targetFuelCons.Value;

                    // Check if it's an own fleet vehicle using company or group properties
                    bool isOwnFleet = t.CompanyCode == "999999" ||
                                       string.Equals(t.CompanyName, "OWN FLEET", StringComparison.OrdinalIgnoreCase);

                    // Find assigned cost group budget with fallback to group -1
                    OwnFleetBudgetDto? assignedBudget = null;
                    // A budget row for the truck's own positive cost code is used only if its
                    // SurplusTotal is positive. Otherwise the month's row for cost code -1
                    // applies, and with neither the monthly budget is 0.
                    if (t.CostCode.HasValue && t.CostCode.Value > 0 && ownFleetBudget.TryGetValue(t.CostCode.Value, out var matchedBudget) && matchedBudget.SurplusTotal > 0)
                    {
                        assignedBudget = matchedBudget;
                    }
                    else if (ownFleetBudget.TryGetValue(-1, out var defaultBudget))
                    {
                        assignedBudget = defaultBudget;
                    }

                    // Zero when no budget row applied, which also makes the prorated target below
                    // 0.
                    decimal monthlyBudgetSurplus = assignedBudget?.SurplusTotal ?? 0m;
                    
                    // Calculate prorated budget target based on specific cost group budget
                    decimal? budgetTarget = null;
                    if (isOwnFleet)
                    {
                        // The monthly budget is prorated by days: 310,000 in a 31-day month over a
                        // 15-day period gives 10,000 × 15 = 150,000. A period longer than the
                        // month yields a target above the monthly figure.
                        var calc = monthlyBudgetSurplus > 0 ? Math.Round((monthlyBudgetSurplus / daysInMonth) * daysInPeriod, 2) : 0m;
                        budgetTarget = calc;
                    }

                    // Comparison Logic: Own Fleet is BELOW BUDGET if surplus is less than prorated target
                    bool isBelowBudget = false;
                    if (isOwnFleet)
                    {
                        // An own-fleet truck with a positive target is below budget when its
                        // surplus is under the target. With a zero target, and for every other
                        // truck, only a negative surplus counts as below budget.
                        isBelowBudget = budgetTarget.HasValue && budgetTarget.Value > 0 ? surplus < budgetTarget.Value : surplus < 0m;
                    }
                    else
                    {
                        isBelowBudget = surplus < 0m;
                    }

                    // These defaults stay in the row when the truck has no in-transit load: "-"
                    // for the texts, null for the minutes, not overdue, and an empty contract
                    // name.
                    string activeContractName = "";
                    string timeLeftFormatted = "-";
                    double? timeLeftMinutes = null;
                    bool isOverdue = false;
                    string loadingTimeFormatted = "-";
                    double? loadingTimeMinutes = null;
                    string timeSinceLoadedFormatted = "-";
                    double? timeSinceLoadedMinutes = null;

                    // All in-transit figures come from the truck's most recent in-transit load
                    // only.
                    if (inTransitLoad != null)
                    {
                        activeContractName = inTransitLoad.ContractName;

                        // Find start time: LOADINGST > LOADEDDATE > LOADCREATE
                        var startTime = inTransitLoad.LoadingSt ?? inTransitLoad.LoadedDate ?? inTransitLoad.LoadCreate ?? now;
                        
                        // Calculate Loading Time: LOADINGET - LOADINGST
                        if (inTransitLoad.LoadingSt.HasValue && inTransitLoad.LoadingEt.HasValue)
                        {
                            // Loading time needs both loading timestamps and must be positive;
                            // otherwise it stays "-".
                            var lt = inTransitLoad.LoadingEt.Value - inTransitLoad.LoadingSt.Value;
                            if (lt.TotalMinutes > 0)
                            {
                                loadingTimeMinutes = lt.TotalMinutes;
                                loadingTimeFormatted = FormatMinutes(lt.TotalMinutes);
                            }
                        }

                        // Calculate Time Since Loaded (Time Spent on Road): Now - Start
                        var timeSinceLoadedSpan = now - startTime;
                        // A start time later than now leaves time on the road at "-". A load with
                        // no timestamps at all uses now as its start and shows 0m.
                        if (timeSinceLoadedSpan.TotalMinutes >= 0)
                        {
                            timeSinceLoadedMinutes = Math.Round(timeSinceLoadedSpan.TotalMinutes, 1);
                            timeSinceLoadedFormatted = FormatMinutes(timeSinceLoadedSpan.TotalMinutes);
                        }

                        // Calculate Time Left: StartTime + MaxTravelTime - Now
                        // Default to 4 hours if missing
                        var maxDrive = TimeSpan.FromHours(4);
                        // MaxTravelTime is tried first and must parse to a positive TimeSpan. The
                        // primary query turns a missing maxdrivetime into "00:00", which parses to
                        // zero and is rejected, so MaxDriveTime is tried next. The fallback
                        // queries return "00:00" and "", which leaves the four-hour default. A
                        // value of "08:30" gives 8h 30m.
                        if (!string.IsNullOrWhiteSpace(inTransitLoad.MaxTravelTime) && TimeSpan.TryParse(inTransitLoad.MaxTravelTime, out var mtt) && mtt.TotalMinutes > 0)
                        {
                            maxDrive = mtt;
                        }
                        else if (!string.IsNullOrWhiteSpace(inTransitLoad.MaxDriveTime) && TimeSpan.TryParse(inTransitLoad.MaxDriveTime, out var mdt) && mdt.TotalMinutes > 0)
                        {
                            maxDrive = mdt;
                        }

                        // A load started at 06:00 with an 8-hour limit has a deadline of 14:00; at
                        // 15:30 the span is −90 minutes.
                        var deadline = startTime.Add(maxDrive);
                        var timeLeftSpan = deadline - now;
                        timeLeftMinutes = Math.Round(timeLeftSpan.TotalMinutes, 1);

                        // A negative span marks the load overdue and shows how far past the
                        // deadline it is: −90 minutes becomes "-1h 30m (Overdue)".
                        if (timeLeftSpan.TotalMinutes < 0)
                        {
                            isOverdue = true;
                            timeLeftFormatted = "-" + FormatMinutes(Math.Abs(timeLeftSpan.TotalMinutes)) + " (Overdue)";
                        }
                        else
                        {
                            // A span of exactly zero is not overdue and shows "0m left".
                            timeLeftFormatted = FormatMinutes(timeLeftSpan.TotalMinutes) + " left";
                        }
                    }

                    // Find maintenance schedules matched by RegNo or FleetNo (sorted by startAt ASC)
                    var matchedSchedules = new List<MaintenanceScheduleItemDto>();
                    // Schedules filed under the truck's registration come first.
                    if (!string.IsNullOrWhiteSpace(t.RegNo) && maintenanceDict.TryGetValue(t.RegNo, out var byReg))
                    {
                        matchedSchedules.AddRange(byReg);
                    }
                    // Schedules filed under the fleet number are added only if their Id is not
                    // already present, which removes the copies filed under both keys.
                    if (!string.IsNullOrWhiteSpace(t.FleetNo) && maintenanceDict.TryGetValue(t.FleetNo, out var byFleet))
                    {
                        foreach (var item in byFleet)
                        {
                            if (!matchedSchedules.Any(x => x.Id == item.Id))
                            {
                                matchedSchedules.Add(item);
                            }
                        }
                    }

                    // Only in-progress schedules are kept here. They are ordered by actual start,
                    // then estimated start, then schedule date unless unset, then creation date,
                    // with Id breaking ties. The first one drives the row's maintenance fields.
                    var sortedSchedules = matchedSchedules
                        .Where(x => string.Equals(x.Status?.Replace(" ", "_"), "IN_PROGRESS", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.StartAt ?? x.EstStartAt ?? (x.ScheduleDate != default(DateTime) ? x.ScheduleDate : x.CreatedDate))
                        .ThenBy(x => x.Id)
                        .ToList();

                    // Planned schedules are only counted; the SQL already limited them to starts
                    // from today on.
                    var plannedByRegNo = matchedSchedules
                        .Where(x => string.Equals(x.Status?.Replace(" ", "_"), "PLANNED", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    var inProgressCount = sortedSchedules.Count;
                    var plannedCount = plannedByRegNo.Count;

                    // Without an in-progress schedule, every maintenance field below keeps its
                    // default, and the row shows "-" texts.
                    bool hasMaintenanceInProgress = sortedSchedules.Count > 0;
                    int? maintenanceScheduleId = null;
                    string? maintenanceServiceType = null;
                    DateTime? maintenanceStartDate = null;
                    string? maintenanceTimeSpentFormatted = null;
                    double? maintenanceTimeSpentMinutes = null;
                    bool hasEstimatedTime = false;
                    DateTime? maintenanceEstEndDate = null;
                    string? maintenanceEstimatedDurationFormatted = null;
                    double? maintenanceEstimatedDurationMinutes = null;
                    bool isMaintenanceOverEstimatedTime = false;
                    string? maintenanceOverdueFormatted = null;
                    double? maintenanceOverdueMinutes = null;

                    if (hasMaintenanceInProgress)
                    {
                        var item = sortedSchedules[0];
                        maintenanceScheduleId = item.Id;
                        // A blank service type name is shown as "Maintenance".
                        maintenanceServiceType = string.IsNullOrWhiteSpace(item.ServiceTypeName) ? "Maintenance" : item.ServiceTypeName;
                        // The start falls back from actual start to estimated start, then to the
                        // schedule date when set, then to the creation date.
                        var startAt = item.StartAt ?? item.EstStartAt ?? (item.ScheduleDate != default(DateTime) ? item.ScheduleDate : item.CreatedDate);
                        maintenanceStartDate = startAt;

                        // Time Spent
                        var spentMinutes = Math.Max(0, Math.Round((now - startAt).TotalMinutes, 1));
                        // A start in the future gives a negative span, which Math.Max turns into 0
                        // minutes spent.
                        maintenanceTimeSpentMinutes = spentMinutes;
                        maintenanceTimeSpentFormatted = FormatDuration(spentMinutes);

                        // Estimated Durations
                        var estStartAt = item.EstStartAt ?? item.StartAt ?? (item.ScheduleDate != default(DateTime) ? item.ScheduleDate : null);
                        // The estimated window starts at EstStartAt, then StartAt, then the
                        // schedule date; this is the reverse preference of the spent-time start
                        // above.
                        var estEndAt = item.EstEndAt;

                        // Without an estimated end, none of the estimate figures can be worked
                        // out, and the row shows "No estimate".
                        if (estEndAt.HasValue)
                        {
                            hasEstimatedTime = true;
                            maintenanceEstEndDate = estEndAt.Value;
                            
                            double estDurationMinutes = 0;
                            // A duration exists only when the estimated end is after the estimated
                            // start: 08:00 to 16:00 gives 480 minutes, shown as "8h".
                            if (estStartAt.HasValue && estEndAt.Value > estStartAt.Value)
                            {
                                estDurationMinutes = Math.Round((estEndAt.Value - estStartAt.Value).TotalMinutes, 1);
                                maintenanceEstimatedDurationMinutes = estDurationMinutes;
                                maintenanceEstimatedDurationFormatted = FormatDuration(estDurationMinutes);
                            }

                            bool pastEstEnd = now > estEndAt.Value;
                            bool exceededDuration = estDurationMinutes > 0 && spentMinutes > estDurationMinutes;

                            // Overrun is measured from the estimated end once that has passed;
                            // otherwise it is the time spent beyond the estimated duration. A
                            // 16:00 end and a current time of 17:15 give 75 minutes, shown as "+1h
                            // 15m over". The rounding below never shows less than one minute.
                            if (pastEstEnd || exceededDuration)
                            {
                                isMaintenanceOverEstimatedTime = true;
                                double overdueMinutes = pastEstEnd ? (now - estEndAt.Value).TotalMinutes : spentMinutes - estDurationMinutes;
                                overdueMinutes = Math.Max(1, Math.Round(overdueMinutes, 1));
                                maintenanceOverdueMinutes = overdueMinutes;
                                maintenanceOverdueFormatted = "+" + FormatDuration(overdueMinutes) + " over";
                            }
                            else
                            {
                                isMaintenanceOverEstimatedTime = false;
                                // Before the estimated end, the remaining time is shown with
                                // "left". The "On Schedule" text appears only when now equals the
                                // estimated end exactly.
                                var timeToEnd = (estEndAt.Value - now).TotalMinutes;
                                if (timeToEnd > 0)
                                {
                                    maintenanceOverdueMinutes = Math.Round(timeToEnd, 1);
                                    maintenanceOverdueFormatted = FormatDuration(timeToEnd) + " left";
                                }
                                else
                                {
                                    maintenanceOverdueFormatted = "On Schedule";
                                }
                            }
                        }
                        else
                        {
                            hasEstimatedTime = false;
                            maintenanceOverdueFormatted = "No estimate";
                        }
                    }

                    // Both LoadsPlannedCount and LoadsNotLoadedCount take the not-loaded figure. A
                    // truck with no cost code gets -1, and a blank cost group name becomes
                    // "DEFAULT". Budget fields are null for trucks outside the own fleet.
                    rows.Add(new FleetLoadStatusRowDto
                    {
                        Company = t.CompanyName,
                        CompanyCode = t.CompanyCode,
                        OperationsGroup = t.OperationsGroup,
                        RegNo = t.RegNo,
                        FleetNo = t.FleetNo,
                        CostCode = t.CostCode ?? -1,
                        CostGroupName = string.IsNullOrWhiteSpace(t.CostGroupName) ? "DEFAULT" : t.CostGroupName,
                        LoadsPlannedCount = notLoaded,
                        LoadsNotLoadedCount = notLoaded,
                        LoadsOffLoadedCount = offLoaded,
                        LoadsInTransitCount = inTransit,
                        DocsOutstandingCount = docsOut,
                        Revenue = rev,
                        DieselOrderCount = dieselOrders,
                        DieselCost = dieselCost,
                        DieselLiters = dieselLit,
                        TotalKilometers = distKm,
                        Surplus = surplus,
                        AvgDaySurplus = avgDaySurplus,
                        FuelConsumption = fuelCons,
                        TargetFuelConsumption = targetFuelCons,
                        IsFuelConsumptionBelowTarget = isFuelConsBelowTarget,
                        IsOwnFleet = isOwnFleet,
                        BudgetSurplusTarget = isOwnFleet ? budgetTarget : null,
                        MonthlyBudgetSurplus = isOwnFleet ? monthlyBudgetSurplus : null,
                        IsBelowBudget = isBelowBudget,
                        ActiveContractName = activeContractName,
                        TimeLeftFormatted = timeLeftFormatted,
                        TimeLeftMinutes = timeLeftMinutes,
                        IsOverdue = isOverdue,
                        LoadingTimeFormatted = loadingTimeFormatted,
                        LoadingTimeMinutes = loadingTimeMinutes,
                        TimeSinceLoadedFormatted = timeSinceLoadedFormatted,
                        TimeSinceLoadedMinutes = timeSinceLoadedMinutes,
                        IsSuspended = isSuspended,
                        HasMaintenanceInProgress = hasMaintenanceInProgress,
                        MaintenanceScheduleId = maintenanceScheduleId,
                        MaintenanceServiceType = maintenanceServiceType ?? "",
                        MaintenanceStartDate = maintenanceStartDate,
                        MaintenanceTimeSpentFormatted = maintenanceTimeSpentFormatted ?? "-",
                        MaintenanceTimeSpentMinutes = maintenanceTimeSpentMinutes,
                        HasEstimatedTime = hasEstimatedTime,
                        MaintenanceEstEndDate = maintenanceEstEndDate,
                        MaintenanceEstimatedDurationFormatted = maintenanceEstimatedDurationFormatted ?? "-",
                        MaintenanceEstimatedDurationMinutes = maintenanceEstimatedDurationMinutes,
                        IsMaintenanceOverEstimatedTime = isMaintenanceOverEstimatedTime,
                        MaintenanceOverdueFormatted = maintenanceOverdueFormatted ?? "-",
                        MaintenanceOverdueMinutes = maintenanceOverdueMinutes,
                        MaintenanceInProgressCount = inProgressCount,
                        FutureMaintenanceCount = plannedCount
                    });
                }

                // Group Summaries
                var groupSummaries = rows
                    .Where(r => !string.IsNullOrWhiteSpace(r.OperationsGroup) && 
                                !r.OperationsGroup.Trim().Equals("Unassigned", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(r => r.OperationsGroup)
                    .Select(g =>
                    {
                        // Group figures are worked out from group sums, not by averaging vehicle
                        // ratios. Trucks with 3,000 km on 1,000 litres and 1,000 km on 500 litres
                        // give 4,000 / 1,500 = 2.67, not 2.5, the average of 3.0 and 2.0.
                        var gRev = g.Sum(r => r.Revenue);
                        var gDiesel = g.Sum(r => r.DieselCost);
                        var gSurplus = gRev - gDiesel;
                        var gLit = g.Sum(r => r.DieselLiters);
                        var gKm = g.Sum(r => r.TotalKilometers);
                        var gFc = gLit > 0 && gKm > 0 ? (double)Math.Round(gKm / gLit, 2) : 0.0;
                        // The average daily surplus uses the same day count as the vehicle rows.
                        var gAvgDaySurplus = daysInPeriod > 0 ? Math.Round(gSurplus / daysInPeriod, 2) : 0m;

                        // Only own-fleet rows add to the group budget figures; other rows carry
                        // null and add nothing.
                        var gBudgetTarget = g.Sum(r => r.IsOwnFleet ? (r.BudgetSurplusTarget ?? 0m) : 0m);
                        var gMonthlyBudget = g.Sum(r => r.IsOwnFleet ? (r.MonthlyBudgetSurplus ?? 0m) : 0m);

                        // Any vehicle with a positive target counts here. The group target is the
                        // plain average of those targets, with each vehicle weighted equally.
                        var ownFleetVehiclesInGroup = g.Where(r => r.TargetFuelConsumption.HasValue && r.TargetFuelConsumption.Value > 0).ToList();
                        var gTargetFc = ownFleetVehiclesInGroup.Count > 0 ? (double?)Math.Round(ownFleetVehiclesInGroup.Average(r => r.TargetFuelConsumption!.Value), 2) : null;
                        var gIsFcBelowTarget = gTargetFc.HasValue && gTargetFc.Value > 0 && gFc > 0 && gFc < gTargetFc.Value;
                        
                        // LoadsInTransitCount counts vehicles with at least one in-transit load,
                        // not loads, and BelowBudgetCount counts flagged vehicles. The group list
                        // leaves out rows whose group is blank or 'Unassigned' and is sorted by
                        // group name.
                        return new FleetOperationsGroupSummaryDto
                        {
                            OperationsGroup = g.Key,
                            VehicleCount = g.Count(),
                            LoadsPlannedCount = g.Sum(r => r.LoadsPlannedCount),
                            LoadsOffLoadedCount = g.Sum(r => r.LoadsOffLoadedCount),
                            LoadsInTransitCount = g.Count(r => r.LoadsInTransitCount > 0),
                            DocsOutstandingCount = g.Sum(r => r.DocsOutstandingCount),
                            Revenue = gRev,
                            DieselOrderCount = g.Sum(r => r.DieselOrderCount),
                            DieselCost = gDiesel,
                            DieselLiters = gLit,
                            TotalKilometers = gKm,
                            Surplus = gSurplus,
                            AvgDaySurplus = gAvgDaySurplus,
                            FuelConsumption = gFc,
                            TargetFuelConsumption = gTargetFc,
                            IsFuelConsumptionBelowTarget = gIsFcBelowTarget,
                            BudgetSurplusTarget = gBudgetTarget,
                            MonthlyBudgetSurplus = gMonthlyBudget,
                            BelowBudgetCount = g.Count(r => r.IsBelowBudget),
                            MaintenanceInProgressCount = g.Sum(r => r.MaintenanceInProgressCount),
                            FutureMaintenanceCount = g.Sum(r => r.FutureMaintenanceCount)
                        };
                    })
                    .OrderBy(g => g.OperationsGroup)
                    .ToList();

                // Overall Summary
                var summaryRevenue = rows.Sum(r => r.Revenue);
                // Overall totals run over every row, including any left out of the group list.
                var summaryDieselCost = rows.Sum(r => r.DieselCost);
                var summarySurplus = summaryRevenue - summaryDieselCost;
                var summaryDieselLiters = rows.Sum(r => r.DieselLiters);
                var summaryKm = rows.Sum(r => r.TotalKilometers);
                // As with the group figure, km per litre comes from fleet totals, not from
                // averaging rows.
                var summaryOverallFc = summaryDieselLiters > 0 && summaryKm > 0 ? (double)Math.Round(summaryKm / summaryDieselLiters, 2) : 0.0;

                // Only own-fleet rows add to the budget totals.
                var summaryMonthlyBudget = rows.Where(r => r.IsOwnFleet).Sum(r => r.MonthlyBudgetSurplus ?? 0m);
                var summaryProRatedBudget = rows.Where(r => r.IsOwnFleet).Sum(r => r.BudgetSurplusTarget ?? 0m);

                var ownFleetVehicles = rows.Where(r => r.TargetFuelConsumption.HasValue && r.TargetFuelConsumption.Value > 0).ToList();
                // The overall target is the plain average of all positive vehicle targets, rounded
                // to two places; it is null when no vehicle has one.
                var overallTargetFc = ownFleetVehicles.Count > 0 ? (double?)Math.Round(ownFleetVehicles.Average(r => r.TargetFuelConsumption!.Value), 2) : null;
                var overallIsFcBelowTarget = overallTargetFc.HasValue && overallTargetFc.Value > 0 && summaryOverallFc > 0 && summaryOverallFc < overallTargetFc.Value;

                // TotalNotLoadedLoads carries the same sum as TotalPlannedLoads.
                // TotalInTransitLoads counts vehicles with a load in transit, matching the group
                // figures.
                var summary = new FleetLoadStatusSummaryDto
                {
                    TotalVehicles = rows.Count,
                    TotalPlannedLoads = rows.Sum(r => r.LoadsPlannedCount),
                    TotalNotLoadedLoads = rows.Sum(r => r.LoadsPlannedCount),
                    TotalOffloadedLoads = rows.Sum(r => r.LoadsOffLoadedCount),
                    TotalInTransitLoads = rows.Count(r => r.LoadsInTransitCount > 0),
                    TotalDocsOutstanding = rows.Sum(r => r.DocsOutstandingCount),
                    TotalRevenue = summaryRevenue,
                    TotalDieselCost = summaryDieselCost,
                    TotalSurplus = summarySurplus,
                    OverallFuelConsumption = summaryOverallFc,
                    TargetFuelConsumption = overallTargetFc,
                    IsFuelConsumptionBelowTarget = overallIsFcBelowTarget,
                    OwnFleetBelowBudgetCount = rows.Count(r => r.IsOwnFleet && r.IsBelowBudget),
                    StartDate = start,
                    EndDate = end,
                    DaysInPeriod = daysInPeriod,
                    DaysInMonth = daysInMonth,
                    MonthlyBudgetSurplus = summaryMonthlyBudget,
                    ProRatedBudgetSurplus = summaryProRatedBudget,
                    TotalMaintenanceInProgress = rows.Sum(r => r.MaintenanceInProgressCount),
                    TotalFutureMaintenance = rows.Sum(r => r.FutureMaintenanceCount)
                };

                // The response has the same three-part shape as the empty response above, so
                // callers read both cases the same way.
                return Ok(new
                {
                    Summary = summary,
                    OperationsGroups = groupSummaries,
                    Vehicles = rows
                });
            }
            catch (Exception ex)
            {
                // Errors from any step end here, including those from faulted background tasks.
                return StatusCode(500, new { message = "Failed to generate fleet load status report", error = ex.Message });
            }
        }

        /// <summary>
        /// Lists every load of one truck in a period. Loads that were loaded, offloaded or invoiced
        /// are tested on LOADEDDATE; loads still waiting are tested on their allocation date, or on
        /// their creation date when there is none. Unlike the report, this method does not swap
        /// reversed dates, so a start after the end matches no rows.
        /// </summary>
        [HttpGet("truck-loads")]
        public async Task<IActionResult> GetTruckLoads(
            [FromQuery] string regNo,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null)
        {
            // A blank registration is rejected with 400 before any connection is made.
            if (string.IsNullOrWhiteSpace(regNo))
            {
                return BadRequest(new { message = "Registration number is required" });
            }

            var currentDate = DateTime.Today;
            var start = startDate?.Date ?? new DateTime(currentDate.Year, currentDate.Month, 1);
            var end = endDate?.Date ?? currentDate;
            // The same last-second end bound as in the report.
            var endOfDay = end.Date.AddDays(1).AddSeconds(-1);

            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                connection.Open();
                
                // Client, contract and driver names fall back to codes when the lookup row is
                // missing. Rows sort in-transit loads first, then waiting loads, then completed
                // ones. Within each group they sort by the most recent offload, load and creation
                // dates, then by load number.
                const string loadsSql = @"
                    SELECT 
                        l.LOADCONNO AS LoadConNo,
                        l.LOADCREATE AS LoadCreate,
                        l.ALLOCATEDDATE AS AllocatedDate,
                        l.LOADEDDATE AS LoadedDate,
                        l.OFFLOADEDDATE AS OffloadedDate,
                        l.REGNO AS RegNo,
                        l.FLEETNO AS FleetNo,
                        l.DEBCODE AS DebCode,
                        COALESCE(cl.DEB_NAME, l.DEBCODE, '') AS ClientName,
                        l.CONTRACTNO AS ContractNo,
                        COALESCE(c.CONTRACTNAME, CAST(l.CONTRACTNO AS CHAR)) AS ContractName,
                        COALESCE(dr.FULLNAMES, l.DRIVER, '') AS DriverName,
                        l.LOADINGST AS LoadingSt,
                        l.LOADINGET AS LoadingEt,
                        l.OFFLOADINGST AS OffloadingSt,
                        l.OFFLOADINGET AS OffloadingEt,
                        COALESCE(l.CINVTONS, 0) AS Tonnage,
                        COALESCE(l.CINVRATE, 0) AS Rate,
                        COALESCE(l.CINVSUBT, 0) AS Turnover,
                        COALESCE(l.ALLOCATED, 'N') AS Allocated,
                        COALESCE(l.LOADED, 'N') AS Loaded,
                        COALESCE(l.OFFLOADED, 'N') AS Offloaded,
                        COALESCE(l.COMPLETED, 'N') AS Completed,
                        COALESCE(l.RECEIVED, 'N') AS Received,
                        COALESCE(l.FILESCANNED, 'N') AS FileScanned,
                        COALESCE(l.CINVOICED, 'N') AS Cinvoiced
                    FROM loadcons l
                    LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                    LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                    LEFT JOIN drivers dr ON l.DRIVER = dr.DRIVERNO
                    WHERE l.REGNO = @RegNo
                      AND COALESCE(l.CANCEL, 'N') != 'Y'
                      AND (
                          ((COALESCE(l.LOADED, 'N') = 'Y' OR COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
                           AND l.LOADEDDATE >= @StartDate AND l.LOADEDDATE <= @EndDate)
                          OR (COALESCE(l.LOADED, 'N') != 'Y' AND COALESCE(l.OFFLOADED, 'N') != 'Y' AND COALESCE(l.CINVOICED, 'N') != 'Y' 
                              AND (
                                  (l.ALLOCATEDDATE >= @StartDate AND l.ALLOCATEDDATE <= @EndDate)
                                  OR (l.ALLOCATEDDATE IS NULL AND l.LOADCREATE >= @StartDate AND l.LOADCREATE <= @EndDate)
                              ))
                      )
                    ORDER BY 
                        CASE 
                            WHEN COALESCE(l.LOADED, 'N') = 'Y' AND COALESCE(l.OFFLOADED, 'N') != 'Y' AND COALESCE(l.CINVOICED, 'N') != 'Y' THEN 1
                            WHEN COALESCE(l.LOADED, 'N') != 'Y' AND COALESCE(l.OFFLOADED, 'N') != 'Y' AND COALESCE(l.CINVOICED, 'N') != 'Y' THEN 2
                            ELSE 3 
                        END,
                        l.OFFLOADEDDATE DESC, l.LOADEDDATE DESC, l.LOADCREATE DESC, l.LOADCONNO DESC";

                // The trimmed registration is both the query parameter and the value echoed in the
                // response.
                var loads = (await connection.QueryAsync<TruckLoadDetailDto>(loadsSql, new { RegNo = regNo.Trim(), StartDate = start, EndDate = endOfDay })).ToList();

                return Ok(new
                {
                    RegNo = regNo.Trim(),
                    StartDate = start,
                    EndDate = end,
                    TotalLoads = loads.Count,
                    Loads = loads
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to fetch truck loads", error = ex.Message });
            }
        }

        /// <summary>
        /// Returns all maintenance schedules of one vehicle, whatever their status, with time spent
        /// and estimate overrun worked out for the in-progress ones. Either identifier is enough,
        /// and each one given is matched against both the registration column and the fleet number
        /// column.
        /// </summary>
        [HttpGet("truck-maintenance")]
        public async Task<IActionResult> GetTruckMaintenance(
            [FromQuery] string regNo,
            [FromQuery] string fleetNo)
        {
            // Both identifiers blank is the only rejected case; a single blank identifier just
            // turns off its half of the SQL condition.
            if (string.IsNullOrWhiteSpace(regNo) && string.IsNullOrWhiteSpace(fleetNo))
            {
                return BadRequest(new { message = "Registration or fleet number is required" });
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                connection.Open();
                // Rows sort in-progress first, then planned, then any other status. Within each
                // status the newest start comes first, unlike the report's earliest-first order.
                const string sql = @"
                    SELECT 
                        ms.autono AS Id,
                        ms.fleetno AS FleetNo,
                        ms.regno AS RegNo,
                        ms.vehicletype AS VehicleType,
                        ms.scheduledate AS ScheduleDate,
                        ms.servicetypeid AS ServiceTypeId,
                        ms.servicetypename AS ServiceTypeName,
                        ms.status AS Status,
                        ms.notes AS Notes,
                        ms.estimatedkilos AS EstimatedKilos,
                        ms.supplierid AS SupplierId,
                        ms.suppliername AS SupplierName,
                        ms.startat AS StartAt,
                        ms.endat AS EndAt,
                        ms.est_startat AS EstStartAt,
                        ms.est_endat AS EstEndAt,
                        ms.trailera_fleetno AS TrailerAFleetNo,
                        ms.trailera_regno AS TrailerARegNo,
                        ms.trailerb_fleetno AS TrailerBFleetNo,
                        ms.trailerb_regno AS TrailerBRegNo,
                        ms.createdby AS CreatedBy,
                        ms.createddate AS CreatedDate
                    FROM maintenance_schedules ms
                    WHERE (
                        (@RegNo IS NOT NULL AND @RegNo <> '' AND (ms.regno = @RegNo OR ms.fleetno = @RegNo))
                        OR (@FleetNo IS NOT NULL AND @FleetNo <> '' AND (ms.fleetno = @FleetNo OR ms.regno = @FleetNo))
                    )
                    ORDER BY 
                        CASE 
                            WHEN REPLACE(UPPER(COALESCE(ms.status, '')), ' ', '_') = 'IN_PROGRESS' THEN 0 
                            WHEN REPLACE(UPPER(COALESCE(ms.status, '')), ' ', '_') = 'PLANNED' THEN 1 
                            ELSE 2 
                        END,
                        COALESCE(ms.startat, ms.est_startat, CAST(ms.scheduledate AS DATETIME), ms.createddate) DESC,
                        ms.autono DESC";

                // Null parameters become "", which the SQL's <> '' tests treat as absent.
                var list = await connection.QueryAsync<MaintenanceScheduleItemDto>(sql, new { RegNo = regNo?.Trim() ?? "", FleetNo = fleetNo?.Trim() ?? "" });
                var items = list.ToList();
                // One timestamp serves all items, so their spent and remaining times agree.
                var now = DateTime.Now;

                var formattedItems = items.Select(item =>
                {
                    // This uses the same status normalization as the SQL: spaces become
                    // underscores and letter case is ignored.
                    bool isInProgress = string.Equals(item.Status?.Replace(" ", "_"), "IN_PROGRESS", StringComparison.OrdinalIgnoreCase);
                    // The start falls back as in the report: actual start, estimated start,
                    // schedule date when set, then creation date.
                    var startDate = item.StartAt ?? item.EstStartAt ?? (item.ScheduleDate != default(DateTime) ? item.ScheduleDate : item.CreatedDate);

                    double? timeSpentMinutes = null;
                    string? timeSpentFormatted = null;
                    bool isExceedingEstimate = false;
                    string? overdueOrRemainingFormatted = null;
                    double? overdueOrRemainingMinutes = null;

                    if (isInProgress)
                    {
                        // Clamped at 0 for starts in the future, as in the report.
                        var spentMinutes = Math.Max(0, Math.Round((now - startDate).TotalMinutes, 1));
                        timeSpentMinutes = spentMinutes;
                        timeSpentFormatted = FormatDuration(spentMinutes);

                        var estEndAt = item.EstEndAt;
                        // Unlike the report, the estimated start here does not fall back to the
                        // schedule date. Without EstStartAt and StartAt, the duration is 0 and
                        // only the estimated end decides overrun.
                        var estStartAt = item.EstStartAt ?? item.StartAt;

                        if (estEndAt.HasValue)
                        {
                            // Left unrounded here, whereas the report rounds the estimated
                            // duration to one decimal place.
                            var estDurationMinutes = estStartAt.HasValue && estEndAt.Value > estStartAt.Value
                                ? (estEndAt.Value - estStartAt.Value).TotalMinutes
                                : 0;
                            
                            bool pastEstEnd = now > estEndAt.Value;
                            bool exceededDuration = estDurationMinutes > 0 && spentMinutes > estDurationMinutes;

                            if (pastEstEnd || exceededDuration)
                            {
                                isExceedingEstimate = true;
                                // Overrun is measured from the estimated end once it has passed,
                                // otherwise as minutes spent beyond the duration; it is never
                                // shown below one minute.
                                double overdue = pastEstEnd ? (now - estEndAt.Value).TotalMinutes : spentMinutes - estDurationMinutes;
                                overdueOrRemainingMinutes = Math.Max(1, Math.Round(overdue, 1));
                                overdueOrRemainingFormatted = "+" + FormatDuration(overdueOrRemainingMinutes.Value) + " over";
                            }
                            else
                            {
                                isExceedingEstimate = false;
                                var timeToEnd = (estEndAt.Value - now).TotalMinutes;
                                // Remaining time gets only the text here, no minutes value. "On
                                // Schedule" appears only when now equals the estimated end.
                                if (timeToEnd > 0)
                                {
                                    overdueOrRemainingFormatted = FormatDuration(timeToEnd) + " left";
                                }
                                else
                                {
                                    overdueOrRemainingFormatted = "On Schedule";
                                }
                            }
                        }
                    }

                    // Every column of the item passes through, with the computed fields added.
                    // Items that are not in progress carry null timings and IsExceedingEstimate
                    // false.
                    return new
                    {
                        item.Id,
                        item.FleetNo,
                        item.RegNo,
                        item.VehicleType,
                        item.ScheduleDate,
                        item.ServiceTypeId,
                        item.ServiceTypeName,
                        item.Status,
                        item.Notes,
                        item.EstimatedKilos,
                        item.SupplierId,
                        item.SupplierName,
                        item.StartAt,
                        item.EndAt,
                        item.EstStartAt,
                        item.EstEndAt,
                        item.TrailerAFleetNo,
                        item.TrailerARegNo,
                        item.TrailerBFleetNo,
                        item.TrailerBRegNo,
                        item.CreatedBy,
                        item.CreatedDate,
                        IsInProgress = isInProgress,
                        TimeSpentFormatted = timeSpentFormatted,
                        TimeSpentMinutes = timeSpentMinutes,
                        IsExceedingEstimate = isExceedingEstimate,
                        OverdueOrRemainingFormatted = overdueOrRemainingFormatted,
                        OverdueOrRemainingMinutes = overdueOrRemainingMinutes
                    };
                }).ToList();

                // RegNo and FleetNo are echoed as received, not trimmed. PlannedCount uses the
                // same status normalization as IsInProgress.
                return Ok(new
                {
                    RegNo = regNo,
                    FleetNo = fleetNo,
                    TotalMaintenance = formattedItems.Count,
                    InProgressCount = formattedItems.Count(x => x.IsInProgress),
                    PlannedCount = formattedItems.Count(x => string.Equals(x.Status?.Replace(" ", "_"), "PLANNED", StringComparison.OrdinalIgnoreCase)),
                    Maintenance = formattedItems
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to fetch vehicle maintenance records", error = ex.Message });
            }
        }

        /// <summary>
        /// Lists a truck's diesel orders in a period, newest first. For each order it works out the
        /// odometer distance since the previous reading, and on full fills the km per litre over
        /// the litres bought since the previous full fill.
        /// </summary>
        [HttpGet("truck-diesel")]
        public async Task<IActionResult> GetTruckDiesel(
            [FromQuery] string regNo,
            [FromQuery] string? fleetNo = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null)
        {
            // Either identifier is enough; regNo may arrive blank when only fleetNo is given.
            if (string.IsNullOrWhiteSpace(regNo) && string.IsNullOrWhiteSpace(fleetNo))
            {
                return BadRequest(new { message = "Registration number or fleet number is required" });
            }

            var currentDate = DateTime.Today;
            var start = startDate?.Date ?? new DateTime(currentDate.Year, currentDate.Month, 1);
            // Dates are not swapped here, and no end-of-day time is added; the period is bounded
            // by the two dates alone.
            var end = endDate?.Date ?? currentDate;

            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                connection.Open();
                
                // The registration value is tried against both HORSEREGNO and FLEETNO, and the
                // optional fleet value likewise. Invoiced litres, price and amount replace the
                // ordered ones when INVOICED is 'Y'.
                const string dieselSql = @"
                    SELECT 
                        d.ODERNO AS OrderNo,
                        d.ORDERDATE AS OrderDate,
                        CAST(d.ORDERTIME AS CHAR) AS OrderTime,
                        d.HORSEREGNO AS RegNo,
                        d.FLEETNO AS FleetNo,
                        COALESCE(d.DEPOTCODE, 0) AS DepotCode,
                        COALESCE(dep.DEPOTNAME, CAST(d.DEPOTCODE AS CHAR), 'Depot') AS DepotName,
                        COALESCE(s.CRNAME, dep.DEPOTNAME, 'Supplier') AS SupplierName,
                        COALESCE(d.DRIVERNUMBER, '') AS DriverNumber,
                        COALESCE(dr.FULLNAMES, CAST(d.DRIVERNUMBER AS CHAR), '') AS DriverName,
                        COALESCE(d.ODOREADING, 0) AS OdometerReading,
                        CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END AS Liters,
                        CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEPRICE ELSE d.DEPOTPRICE END AS PricePerLiter,
                        CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END AS TotalAmount,
                        COALESCE(d.KWSORDER, '') AS KwsOrder,
                        COALESCE(d.externalorderno, '') AS ExternalOrderNo,
                        COALESCE(d.fueltype, 1) AS FuelType,
                        COALESCE(d.fuelfulltype, 0) AS FuelFullType,
                        COALESCE(d.INVOICED, 'N') AS Invoiced
                    FROM dieseltrans d
                    LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                    LEFT JOIN subgeneralinfo s ON d.SUBCODE = s.CRNUMBER
                    LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                    WHERE (
                        d.HORSEREGNO = @RegNo 
                        OR d.FLEETNO = @RegNo
                        OR (@FleetNo IS NOT NULL AND @FleetNo != '' AND (d.HORSEREGNO = @FleetNo OR d.FLEETNO = @FleetNo))
                    )
                      AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                      AND d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate
                    ORDER BY d.ORDERDATE DESC, d.ODERNO DESC";

                // Null identifiers become "" before binding, which switches off the fleet branch
                // of the condition.
                var orders = (await connection.QueryAsync<TruckDieselDetailDto>(dieselSql, new { RegNo = regNo?.Trim() ?? "", FleetNo = fleetNo?.Trim() ?? "", StartDate = start, EndDate = end })).ToList();

                // Query the true previous odometer reading from records before this period to fix distance calculation
                if (orders.Count > 0)
                {
                    // The chronologically first order, by date and then order number, marks the
                    // point before which the earlier reading must come.
                    var firstOrder = orders.OrderBy(o => o.OrderDate).ThenBy(o => o.OrderNo).First();
                    // Stays 0 when no earlier order has a positive reading or when the query
                    // fails.
                    int prevOdo = 0;
                    try
                    {
                        const string prevOdoSql = @"
                            SELECT COALESCE(ODOREADING, 0)
                            FROM dieseltrans
                            WHERE (
                                HORSEREGNO = @RegNo 
                                OR FLEETNO = @RegNo
                                OR (@FleetNo IS NOT NULL AND @FleetNo != '' AND (HORSEREGNO = @FleetNo OR FLEETNO = @FleetNo))
                            )
                              AND COALESCE(CANCELORDER, 'N') != 'Y'
                              AND ODOREADING > 0
                              AND (ORDERDATE < @MinDate OR (ORDERDATE = @MinDate AND ODERNO < @MinOrderNo))
                            ORDER BY ORDERDATE DESC, ODERNO DESC
                            LIMIT 1";
                        // QueryFirstOrDefaultAsync<int> yields 0 when no row comes back. LIMIT 1
                        // with newest-first sorting picks the latest reading before the period.
                        prevOdo = await connection.QueryFirstOrDefaultAsync<int>(prevOdoSql, new { RegNo = regNo?.Trim() ?? "", FleetNo = fleetNo?.Trim() ?? "", MinDate = firstOrder.OrderDate, MinOrderNo = firstOrder.OrderNo });
                    }
                    catch { }

                    // Distance and consumption need chronological order. The list holds the same
                    // objects as orders, so the values set here remain after the re-sort below.
                    var sortedOrders = orders.OrderBy(o => o.OrderDate).ThenBy(o => o.OrderNo).ToList();
                    // The earlier reading, if any, is the starting point for the first order's
                    // distance and for the first fill cycle.
                    int prev = prevOdo > 0 ? prevOdo : 0;
                    
                    int scanOdo = prev;
                    // fullFillOdo is the anchor reading a fill cycle is measured from. A positive
                    // earlier reading anchors the first cycle straight away.
                    int fullFillOdo = prev;
                    // Litres bought since the anchor, including those of the fill that closes the
                    // cycle.
                    double scanLiters = 0.0;
                    
                    foreach (var order in sortedOrders)
                    {
                        // FuelFullType is normalized so that 1 stays 1 and every other value
                        // becomes 0. A value of 1 marks a fill that is not full; any other value
                        // marks a full fill.
                        order.FuelFullType = order.FuelFullType == 1 ? 1 : 0;
                        order.IsFullFill = order.FuelFullType != 1;
                        
                        int curr = order.OdometerReading;
                        
                        // StartKilos is the last positive reading before this order; EndKilos is
                        // this order's own reading, which may be 0.
                        order.StartKilos = prev;
                        order.EndKilos = curr;

                        // Distance needs both readings positive and increasing: 100200 then 100750
                        // gives 550, while a missing or lower reading gives 0.
                        order.DistanceKm = (curr > 0 && prev > 0 && curr > prev) ? (curr - prev) : 0;
                        order.FuelConsumption = 0.0;

                        if (fullFillOdo > 0) // Cycle already anchored
                        {
                            // Trace with an earlier reading of 100000 as anchor: a partial fill of
                            // 150 litres at 100300 brings scanLiters to 150. A full fill of 200
                            // litres at 100800 brings it to 350 and closes the cycle with 800 /
                            // 350 = 2.29 km per litre.
                            scanLiters += order.Liters;
                            
                            if (order.IsFullFill)
                            {
                                // The cycle distance is measured from the anchor, not from the
                                // previous order. Without a usable reading, it falls back to this
                                // order's own distance.
                                int segDist = (curr > 0 && curr > fullFillOdo) ? (curr - fullFillOdo) : order.DistanceKm;
                                if (segDist > 0 && scanLiters > 0)
                                {
                                    order.FuelConsumption = Math.Round(segDist / scanLiters, 2);
                                }
                                
                                // Anchor new cycle on this full fill; one without a reading
                                // keeps the old anchor and its litres.
                                if (curr > 0)
                                {
                                    // Only a full fill with a reading starts a new cycle and
                                    // clears the litres.
                                    fullFillOdo = curr;
                                    scanLiters = 0.0;
                                }
                            }
                        }
                        else if (curr > 0) // Next full fill establishes the start of the first cycle
                        {
                            // Before any anchor exists, the first full fill with a reading starts
                            // the first cycle and gets no consumption figure itself.
                            if (order.IsFullFill)
                            {
                                fullFillOdo = curr;
                                // Litres from partial fills gathered before this point are cleared
                                // here, so they never count toward any cycle.
                                scanLiters = 0.0;
                            }
                            else
                            {
                                scanLiters += order.Liters; // Accumulate partials before first anchor
                            }
                        }

                        // Orders without a reading leave prev unchanged, so the next readable
                        // order measures its distance across them.
                        if (curr > 0)
                        {
                            prev = curr; // roll forward prev odometer
                        }
                    }

                    // Restore descending order by OrderDate for list consistency
                    orders = orders.OrderByDescending(o => o.OrderDate).ThenByDescending(o => o.OrderNo).ToList();
                }

                // Summary stats
                var totalAmount = orders.Sum(o => o.TotalAmount);
                // Summed over every order, including litres from fills that closed no cycle.
                var totalLiters = orders.Sum(o => o.Liters);
                var totalKm = orders.Sum(o => o.DistanceKm);
                // Overall km per litre is summed distance over summed litres: 1,100 km on 400
                // litres gives 2.75, and either total being 0 gives 0.
                double totalFc = totalLiters > 0 && totalKm > 0 ? Math.Round(totalKm / totalLiters, 2) : 0.0;

                // Stops and Fill both carry the same list of orders.
                return Ok(new
                {
                    RegNo = regNo?.Trim(),
                    FleetNo = fleetNo?.Trim(),
                    StartDate = start,
                    EndDate = end,
                    TotalOrders = orders.Count,
                    TotalAmount = totalAmount,
                    TotalLiters = totalLiters,
                    TotalKm = totalKm,
                    AverageFuelConsumption = totalFc,
                    Stops = orders,
                    Fill = orders
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to fetch truck diesel orders", error = ex.Message });
            }
        }

        /// <summary>
        /// Builds trend and forecast figures for own-fleet trucks. These are twelve monthly totals
        /// ending with the end date's month, a daily trajectory for that month with actual days
        /// followed by projected ones, the in-transit pipeline, month-end projections with three
        /// scenarios, and a per-vehicle pacing table. All queries run in sequence on one
        /// connection.
        /// </summary>
        [HttpGet("trends-forecast")]
        public async Task<IActionResult> GetTrendsForecast(
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? vehGroup = null,
            [FromQuery] string? regNo = null)
        {
            var currentDate = DateTime.Today;
            var start = startDate?.Date ?? new DateTime(currentDate.Year, currentDate.Month, 1);
            var end = endDate?.Date ?? currentDate;
            // Reversed dates are swapped. After that, start is not read again, because every
            // period here is derived from the end date.
            if (end < start)
            {
                var temp = start;
                start = end;
                end = temp;
            }

            // The selected month is the month of the end date.
            int selectedYear = end.Year;
            int selectedMonth = end.Month;
            int daysInMonth = DateTime.DaysInMonth(selectedYear, selectedMonth);

            var monthStart = new DateTime(selectedYear, selectedMonth, 1);
            // The last second of the month's last day, which closes the twelve-month window.
            var monthEnd = new DateTime(selectedYear, selectedMonth, daysInMonth, 23, 59, 59);
            // One tick before the next midnight; this is the month-to-date bound for the daily and
            // per-vehicle queries.
            var endOfDay = end.Date.AddDays(1).AddTicks(-1);

            // The day of the end date, kept between 1 and the month's length. An end on day 12 of
            // a 30-day month gives 12 elapsed days and 18 remaining.
            int daysElapsed = Math.Min(daysInMonth, Math.Max(1, end.Day));
            int daysRemaining = Math.Max(0, daysInMonth - daysElapsed);

            // 12-Month range from monthStart - 11 months
            var startOf12M = monthStart.AddMonths(-11);
            // The window runs from the first day of the month eleven months before the selected
            // one to the end of the selected month, twelve whole months; a selected June covers
            // July of the previous year through June.
            var endOf12M = monthEnd;

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                connection.Open();

                // ---------------------------------------------------------
                // 1. Query target own fleet trucks (active trucks or trucks with recent load/diesel activity)
                // ---------------------------------------------------------
                var whereClauses = new List<string>
                {
                    "t.CRNUMBER = '999999'",
                    "t.REGISTRATIONO IS NOT NULL AND t.REGISTRATIONO <> '' AND UPPER(TRIM(t.REGISTRATIONO)) NOT IN (SELECT UPPER(TRIM(REGISTRATIONNO)) FROM trailerainfo WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != '')",
                    "t.VEHGROUP IS NOT NULL",
                    "TRIM(t.VEHGROUP) <> ''",
                    "vg.DESCRIPTION IS NOT NULL",
                    "TRIM(vg.DESCRIPTION) <> ''",
                    "LOWER(TRIM(vg.DESCRIPTION)) != 'unassigned'"
                };
                // Unlike the report, no period bounds are added; the only date parameter is the
                // start of the twelve-month window.
                var baseParameters = new DynamicParameters();

                // Here any non-blank value, "ALL" included, becomes a group filter.
                if (!string.IsNullOrWhiteSpace(vehGroup))
                {
                    whereClauses.Add("(CAST(t.VEHGROUP AS CHAR) = @VehGroup OR vg.DESCRIPTION = @VehGroup)");
                    baseParameters.Add("VehGroup", vehGroup.Trim());
                }
                // The vehicle filter accepts either a registration or a fleet number.
                if (!string.IsNullOrWhiteSpace(regNo))
                {
                    whereClauses.Add("(t.REGISTRATIONO = @RegNo OR t.FLEETNO = @RegNo)");
                    baseParameters.Add("RegNo", regNo.Trim());
                }

                // Add activity threshold filter parameters
                baseParameters.Add("StartOf12M", startOf12M);

                var whereSql = string.Join(" AND ", whereClauses);

                // The SQL defaults the cost code to -1 and the cost group name to 'DEFAULT'. A
                // suspended truck stays in the list if it has an uncancelled load or diesel order
                // since the start of the twelve-month window.
                var vehSql = $@"
                    SELECT 
                        t.REGISTRATIONO AS RegNo,
                        COALESCE(t.FLEETNO, t.REGISTRATIONO) AS FleetNo,
                        t.VEHGROUP AS VehGroupCode,
                        vg.DESCRIPTION AS OperationsGroup,
                        COALESCE(t.COSTGROUP, -1) AS CostCode,
                        COALESCE(cg.DESCRIPTION, 'DEFAULT') AS CostGroupName,
                        COALESCE(t.SUSPENDED, 'N') AS Suspended,
                        t.SUSPENDEDDATE AS SuspendedDate
                    FROM truckinfo t
                    JOIN vehgroups vg ON t.VEHGROUP = vg.CODE
                    LEFT JOIN costgroups cg ON t.COSTGROUP = cg.CODE
                    WHERE {whereSql}
                      AND (
                          (COALESCE(t.SUSPENDED, 'N') != 'Y' AND t.SUSPENDEDDATE IS NULL)
                          OR t.REGISTRATIONO IN (SELECT REGNO FROM loadcons WHERE LOADEDDATE >= @StartOf12M AND COALESCE(CANCEL, 'N') != 'Y')
                          OR t.REGISTRATIONO IN (SELECT HORSEREGNO FROM dieseltrans WHERE ORDERDATE >= @StartOf12M AND COALESCE(CANCELORDER, 'N') != 'Y')
                      )
                    ORDER BY t.FLEETNO ASC, t.REGISTRATIONO ASC";

                var trucks = (await connection.QueryAsync<TruckMasterDto>(vehSql, baseParameters)).ToList();
                // Fleet numbers are not collected; the diesel queries below match the registration
                // list against FLEETNO as well.
                var regNos = trucks.Select(t => t.RegNo).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct().ToList();

                // The empty response carries only the month label and the day counts; every other
                // field keeps its default.
                if (trucks.Count == 0 || regNos.Count == 0)
                {
                    return Ok(new FleetTrendsForecastResponseDto
                    {
                        CriteriaDescription = "No vehicles found for criteria",
                        SelectedMonthLabel = monthStart.ToString("MMMM yyyy"),
                        DaysInMonth = daysInMonth,
                        DaysElapsed = daysElapsed,
                        DaysRemaining = daysRemaining
                    });
                }

                // ---------------------------------------------------------
                // 2. Query 12 Months budgets
                // ---------------------------------------------------------
                int startYm = (startOf12M.Year * 100) + startOf12M.Month;
                // Year and month are folded into one number, year × 100 + month, so a range
                // crossing a year boundary compares correctly: month 7 of year Y gives Y × 100 +
                // 7, and December of Y sorts below January of Y + 1.
                int endYm = (endOf12M.Year * 100) + endOf12M.Month;

                const string budget12Sql = @"
                    SELECT 
                        yearno AS YearNo,
                        monthno AS MonthNo,
                        costcode AS CostCode,
                        surplustotal AS SurplusTotal,
                        revenuetotal AS RevenueTotal
                    FROM budgets_ownfleet
                    WHERE (yearno * 100 + monthno) >= @StartYm AND (yearno * 100 + monthno) <= @EndYm";

                // All budget rows of the window are read once and then filtered per month in
                // memory below.
                var budgets12 = (await connection.QueryAsync<OwnFleetBudgetDto>(budget12Sql, new { StartYm = startYm, EndYm = endYm })).ToList();

                // ---------------------------------------------------------
                // 3. Query 12 Months monthly aggregations of Loads and Diesel
                // ---------------------------------------------------------
                // 3.1 Loads
                const string loads12Sql = @"
                    SELECT 
                        DATE_FORMAT(COALESCE(l.LOADEDDATE, l.OFFLOADEDDATE), '%Y-%m') AS YearMonth,
                        COUNT(l.LOADCONNO) AS Trips,
                        SUM(CASE WHEN COALESCE(l.LOADED, 'N') = 'Y' THEN 1 ELSE 0 END) AS LoadedLoads,
                        SUM(CASE WHEN COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y' THEN 1 ELSE 0 END) AS OffloadedLoads,
                        SUM(COALESCE(l.CINVTONS, 0)) AS Tonnage,
                        SUM(COALESCE(l.CINVSUBT, 0)) AS Revenue,
                        SUM(CASE 
                            WHEN l.KILOOFFLOAD > l.KILOREADING AND l.KILOREADING > 0 AND (l.KILOOFFLOAD - l.KILOREADING) < 50000 
                            THEN (l.KILOOFFLOAD - l.KILOREADING)
                            WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                            WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                            WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                            ELSE 0 
                        END) AS TotalKm
                    FROM loadcons l
                    WHERE l.REGNO IN @RegNos
                      AND COALESCE(l.CANCEL, 'N') != 'Y'
                      AND (COALESCE(l.LOADED, 'N') = 'Y' OR COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
                      AND (
                          (l.LOADEDDATE >= @StartOf12M AND l.LOADEDDATE <= @EndOf12M)
                          OR (l.OFFLOADEDDATE >= @StartOf12M AND l.OFFLOADEDDATE <= @EndOf12M)
                      )
                    GROUP BY DATE_FORMAT(COALESCE(l.LOADEDDATE, l.OFFLOADEDDATE), '%Y-%m')";

                // A load counts if its loaded or offloaded date falls in the window. It is grouped
                // under the month of its loaded date, or of its offloaded date when there is no
                // loaded date. Kilometres use the same odometer-first rule as the report.
                var loads12Agg = await connection.QueryAsync<MonthlyLoadsAggDto>(loads12Sql, new { RegNos = regNos, StartOf12M = startOf12M, EndOf12M = endOf12M });
                // Keys are "yyyy-MM" strings from DATE_FORMAT, and the loop below looks them up
                // with the same pattern.
                var loads12 = loads12Agg.ToDictionary(x => x.YearMonth, x => x);

                // 3.2 Diesel
                const string diesel12Sql = @"
                    SELECT 
                        DATE_FORMAT(d.ORDERDATE, '%Y-%m') AS YearMonth,
                        COUNT(d.ODERNO) AS DieselOrders,
                        SUM(COALESCE(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END, 0)) AS Liters,
                        SUM(COALESCE(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END, 0)) AS DieselCost
                    FROM dieseltrans d
                    WHERE (d.HORSEREGNO IN @RegNos OR d.FLEETNO IN @RegNos)
                      AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                      AND d.ORDERDATE >= @StartOf12M AND d.ORDERDATE <= @EndOf12M
                    GROUP BY DATE_FORMAT(d.ORDERDATE, '%Y-%m')";

                var diesel12Agg = await connection.QueryAsync<MonthlyDieselAggDto>(diesel12Sql, new { RegNos = regNos, StartOf12M = startOf12M, EndOf12M = endOf12M });
                // Diesel orders are matched on horse registration or fleet number and grouped by
                // order month.
                var diesel12 = diesel12Agg.ToDictionary(x => x.YearMonth, x => x);

                var twelveMonthTrends = new List<FleetMonthlyTrendItemDto>();
                // Runs from eleven months back up to the selected month, so the list is oldest
                // first and its last item is the selected month.
                for (int i = 11; i >= 0; i--)
                {
                    var dt = monthStart.AddMonths(-i);
                    // Formats the key the same way as DATE_FORMAT '%Y-%m', so the dictionary
                    // lookups match.
                    var ym = dt.ToString("yyyy-MM");
                    var label = dt.ToString("MMM yyyy");

                    // A month without loads or diesel leaves l or d null, and its figures below
                    // become zero.
                    loads12.TryGetValue(ym, out var l);
                    diesel12.TryGetValue(ym, out var d);

                    decimal rev = l?.Revenue ?? 0m;
                    decimal dCost = d?.DieselCost ?? 0m;
                    decimal netSurplus = rev - dCost;

                    int trips = l?.Trips ?? 0;
                    int loaded = l?.LoadedLoads ?? 0;
                    int offloaded = l?.OffloadedLoads ?? 0;
                    decimal tonnage = l?.Tonnage ?? 0m;
                    int orders = d?.DieselOrders ?? 0;
                    double liters = d?.Liters ?? 0.0;
                    double km = l?.TotalKm ?? 0.0;

                    // The month's km per litre comes from its totals; either total being 0 gives
                    // 0.
                    double fc = liters > 0 && km > 0 ? Math.Round(km / liters, 2) : 0.0;

                    // Calculate monthly budget target for this historical month (sum of OWN fleet truck budgets)
                    var monthBudgetDict = budgets12
                        .Where(b => b.YearNo == dt.Year && b.MonthNo == dt.Month)
                        .ToDictionary(x => x.CostCode, x => x);
                    // The -1 row is the month's default budget; the variable is null when that row
                    // is absent.
                    monthBudgetDict.TryGetValue(-1, out var globalDefaultBudget);

                    decimal monthTarget = 0m;
                    // Each current truck adds its own cost-code budget or the month's default, so
                    // the target follows the present truck list even for past months. Two trucks
                    // on a cost code budgeted at 100,000, plus one without its own budget and a
                    // default of 80,000, give 280,000.
                    foreach (var trk in trucks)
                    {
                        if (trk.CostCode.HasValue && trk.CostCode.Value > 0 && monthBudgetDict.TryGetValue(trk.CostCode.Value, out var tBudget) && tBudget.SurplusTotal > 0)
                        {
                            monthTarget += tBudget.SurplusTotal;
                        }
                        else if (globalDefaultBudget != null)
                        {
                            monthTarget += globalDefaultBudget.SurplusTotal;
                        }
                    }

                    // Revenue 500,000 and diesel 200,000 give a surplus of 300,000, a margin of
                    // 60.0 % and a diesel share of 40.0 %. Zero revenue gives 0 for both
                    // percentages. Variance is surplus minus target.
                    decimal monthVariance = netSurplus - monthTarget;

                    decimal marginPct = rev > 0 ? Math.Round((netSurplus / rev) * 100, 1) : 0m;
                    decimal revPct = rev > 0 ? Math.Round((dCost / rev) * 100, 1) : 0m;

                    // TargetAchieved also holds when both the surplus and the target are 0.
                    twelveMonthTrends.Add(new FleetMonthlyTrendItemDto
                    {
                        YearMonth = ym,
                        MonthLabel = label,
                        Year = dt.Year,
                        Month = dt.Month,
                        Trips = trips,
                        LoadedLoads = loaded,
                        OffloadedLoads = offloaded,
                        Tonnage = tonnage,
                        Revenue = rev,
                        DieselOrders = orders,
                        Liters = liters,
                        DieselCost = dCost,
                        Kilometers = km,
                        NetSurplus = netSurplus,
                        MonthlyBudgetSurplus = monthTarget,
                        Variance = monthVariance,
                        TargetAchieved = netSurplus >= monthTarget,
                        SurplusMarginPct = marginPct,
                        DieselRevenuePct = revPct,
                        FuelConsumption = fc
                    });
                }

                // ---------------------------------------------------------
                // 4. Query Selected Month daily aggregations (daily trajectory)
                // ---------------------------------------------------------
                const string sLoadDaySql = @"
                    SELECT 
                        DAY(CASE WHEN l.LOADEDDATE >= @MonthStart THEN l.LOADEDDATE ELSE COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) END) AS Day,
                        COUNT(l.LOADCONNO) AS Trips,
                        SUM(CASE WHEN COALESCE(l.LOADED, 'N') = 'Y' THEN 1 ELSE 0 END) AS LoadedLoads,
                        SUM(CASE WHEN COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y' THEN 1 ELSE 0 END) AS OffloadedLoads,
                        SUM(COALESCE(l.CINVTONS, 0)) AS Tonnage,
                        SUM(COALESCE(l.CINVSUBT, 0)) AS Revenue
                    FROM loadcons l
                    WHERE l.REGNO IN @RegNos
                      AND COALESCE(l.CANCEL, 'N') != 'Y'
                      AND (COALESCE(l.LOADED, 'N') = 'Y' OR COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
                      AND (
                          (l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE <= @EndOfDay)
                          OR (l.OFFLOADEDDATE >= @MonthStart AND l.OFFLOADEDDATE <= @EndOfDay)
                      )
                    GROUP BY DAY(CASE WHEN l.LOADEDDATE >= @MonthStart THEN l.LOADEDDATE ELSE COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) END)";

                // Each load is placed on the day of its loaded date when that date is in the
                // selected month, otherwise on the day of its offloaded date. A load counts if
                // either date falls between the month start and the end day.
                var dailyLoadsAgg = await connection.QueryAsync<DailyLoadsAggDto>(sLoadDaySql, new { RegNos = regNos, MonthStart = monthStart, EndOfDay = endOfDay });
                // Keyed by day of the month and read back in the trajectory loop.
                var dailyLoads = dailyLoadsAgg.ToDictionary(x => x.Day, x => x);

                const string sDieselDaySql = @"
                    SELECT 
                        DAY(d.ORDERDATE) AS Day,
                        COUNT(d.ODERNO) AS DieselOrders,
                        SUM(COALESCE(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END, 0)) AS Liters,
                        SUM(COALESCE(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END, 0)) AS DieselCost
                    FROM dieseltrans d
                    WHERE (d.HORSEREGNO IN @RegNos OR d.FLEETNO IN @RegNos)
                      AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                      AND d.ORDERDATE >= @MonthStart AND d.ORDERDATE <= @EndOfDay
                    GROUP BY DAY(d.ORDERDATE)";

                var dailyDieselAgg = await connection.QueryAsync<DailyDieselAggDto>(sDieselDaySql, new { RegNos = regNos, MonthStart = monthStart, EndOfDay = endOfDay });
                // Diesel is grouped by order day and matched on horse registration or fleet
                // number, like the monthly query.
                var dailyDiesel = dailyDieselAgg.ToDictionary(x => x.Day, x => x);

                // ---------------------------------------------------------
                // 5. In-Transit Pipeline
                // ---------------------------------------------------------
                const string transitSql = @"
                    SELECT 
                        COUNT(l.LOADCONNO) AS InTransitCount,
                        SUM(COALESCE(l.CINVTONS, 0)) AS InTransitTons,
                        SUM(COALESCE(l.CINVSUBT, 0)) AS InTransitRevenue
                    FROM loadcons l
                    WHERE l.REGNO IN @RegNos
                      AND COALESCE(l.CANCEL, 'N') != 'Y'
                      AND COALESCE(l.LOADED, 'N') = 'Y'
                      AND COALESCE(l.OFFLOADED, 'N') != 'Y'
                      AND COALESCE(l.CINVOICED, 'N') != 'Y'
                      AND (
                          (l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE <= @EndOfDay)
                          OR (l.OFFLOADEDDATE >= @MonthStart AND l.OFFLOADEDDATE <= @EndOfDay)
                      )";

                // Totals the loads still in transit whose loaded or offloaded date falls in the
                // month so far. When no row comes back, an empty pipeline object is used.
                var pipelineRes = await connection.QueryFirstOrDefaultAsync<FleetPipelineRealizationDto>(transitSql, new { RegNos = regNos, MonthStart = monthStart, EndOfDay = endOfDay }) ?? new FleetPipelineRealizationDto();

                const string outstandingDocsSql = @"
                    SELECT 
                        COUNT(l.LOADCONNO) AS DocsOutstandingCount,
                        SUM(COALESCE(l.CINVSUBT, 0)) AS DocsOutstandingRevenue
                    FROM loadcons l
                    WHERE l.REGNO IN @RegNos
                      AND COALESCE(l.CANCEL, 'N') != 'Y'
                      AND (COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
                      AND (COALESCE(l.RECEIVED, 'N') != 'Y' AND COALESCE(l.FILESCANNED, 'N') != 'Y' AND COALESCE(l.CINVOICED, 'N') != 'Y')
                      AND (
                          (l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE <= @EndOfDay)
                          OR (l.OFFLOADEDDATE >= @MonthStart AND l.OFFLOADEDDATE <= @EndOfDay)
                      )";

                // Outstanding documents are counted separately and copied into the pipeline
                // object; both values are 0 when the query returns nothing.
                var docsRes = await connection.QueryFirstOrDefaultAsync<DocsOutAggDto>(outstandingDocsSql, new { RegNos = regNos, MonthStart = monthStart, EndOfDay = endOfDay });
                pipelineRes.DocsOutstandingCount = docsRes?.DocsOutstandingCount ?? 0;
                pipelineRes.DocsOutstandingRevenue = docsRes?.DocsOutstandingRevenue ?? 0m;

                // ---------------------------------------------------------
                // Compute Selected Month Pacing & Projections
                // ---------------------------------------------------------
                var selectedMonthTrend = twelveMonthTrends.LastOrDefault();

                // The twelve-month loop ends at the selected month, so its last item holds that
                // month's actual totals and its budget target.
                decimal fullMonthBudgetSurplus = selectedMonthTrend?.MonthlyBudgetSurplus ?? 0m;
                // A 300,000 monthly budget in a 30-day month with 12 days elapsed gives 120,000.
                decimal proRatedBudgetSurplus = daysInMonth > 0
                    ? Math.Round((fullMonthBudgetSurplus / daysInMonth) * daysElapsed, 2)
                    : 0m;

                decimal currentSurplus = selectedMonthTrend?.NetSurplus ?? 0m;

                decimal currentRevenue = selectedMonthTrend?.Revenue ?? 0m;
                decimal currentDieselCost = selectedMonthTrend?.DieselCost ?? 0m;
                int currentTrips = selectedMonthTrend?.Trips ?? 0;
                int currentLoadedLoads = selectedMonthTrend?.LoadedLoads ?? 0;
                int currentOffloadedLoads = selectedMonthTrend?.OffloadedLoads ?? 0;
                decimal currentTonnage = selectedMonthTrend?.Tonnage ?? 0m;
                double currentLiters = selectedMonthTrend?.Liters ?? 0.0;
                double currentKm = selectedMonthTrend?.Kilometers ?? 0.0;
                // The month's km per litre is recomputed from its totals.
                double currentFuelCons = currentLiters > 0 && currentKm > 0 ? Math.Round(currentKm / currentLiters, 2) : 0.0;

                // Pace is the month's actual total over the elapsed days: a surplus of 120,000
                // over 12 days gives 10,000 per day. Tonnage is rounded to one place and money to
                // two.
                decimal dailySurplusPace = daysElapsed > 0 ? Math.Round(currentSurplus / daysElapsed, 2) : 0m;
                decimal dailyRevenuePace = daysElapsed > 0 ? Math.Round(currentRevenue / daysElapsed, 2) : 0m;
                decimal dailyDieselPace = daysElapsed > 0 ? Math.Round(currentDieselCost / daysElapsed, 2) : 0m;
                decimal dailyTonnagePace = daysElapsed > 0 ? Math.Round(currentTonnage / daysElapsed, 1) : 0m;
                double dailyTripsPace = daysElapsed > 0 ? Math.Round((double)currentTrips / daysElapsed, 2) : 0.0;
                double dailyLoadedPace = daysElapsed > 0 ? Math.Round((double)currentLoadedLoads / daysElapsed, 2) : 0.0;
                double dailyOffloadedPace = daysElapsed > 0 ? Math.Round((double)currentOffloadedLoads / daysElapsed, 2) : 0.0;

                // Projections extend each pace linearly over the remaining days: 120,000 + 10,000
                // × 18 = 300,000.
                decimal projectedMonthEndSurplus = currentSurplus + (dailySurplusPace * daysRemaining);
                decimal projectedMonthEndRevenue = currentRevenue + (dailyRevenuePace * daysRemaining);
                decimal projectedMonthEndDiesel = currentDieselCost + (dailyDieselPace * daysRemaining);
                // Count projections are rounded to whole loads: a pace of 2.45 trips over 18 days
                // adds 44.
                int projectedMonthEndTrips = currentTrips + (int)Math.Round(dailyTripsPace * daysRemaining);
                int projectedMonthEndLoadedLoads = currentLoadedLoads + (int)Math.Round(dailyLoadedPace * daysRemaining);
                int projectedMonthEndOffloadedLoads = currentOffloadedLoads + (int)Math.Round(dailyOffloadedPace * daysRemaining);
                decimal projectedMonthEndTonnage = currentTonnage + (dailyTonnagePace * daysRemaining);

                // Against a 300,000 budget, the projection above gives a variance of 0 and a
                // pacing of 100.0 %. Without a positive budget the pacing is 0.
                decimal projectedVariance = projectedMonthEndSurplus - fullMonthBudgetSurplus;
                double projectedPacingPct = fullMonthBudgetSurplus > 0 ? Math.Round((double)(projectedMonthEndSurplus / fullMonthBudgetSurplus) * 100.0, 1) : 0.0;

                decimal budgetRemaining = fullMonthBudgetSurplus - currentSurplus;
                // The surplus still needed per remaining day: (300,000 − 120,000) / 18 = 10,000. A
                // budget already met gives 0, and so does a month with no days left.
                decimal requiredDailySurplus = daysRemaining > 0
                    ? Math.Round(Math.Max(0m, budgetRemaining / daysRemaining), 2)
                    : 0m;

                // True when the linear projection reaches the full monthly budget, regardless of
                // what is already in transit.
                bool isOnTrackToBudget = projectedMonthEndSurplus >= fullMonthBudgetSurplus;

                // Direct pipeline estimated contribution
                decimal marginRatio = currentRevenue > 0 ? (currentSurplus / currentRevenue) : 0.28m;
                // In-transit revenue times the month's margin ratio, never less than 0.1; with no
                // revenue yet the ratio is 0.28. A margin of 0.24 on 50,000 in transit gives
                // 12,000, while a negative margin uses 0.1 and gives 5,000.
                pipelineRes.EstimatedPipelineSurplus = Math.Round(pipelineRes.InTransitRevenue * Math.Max(0.1m, marginRatio), 2);

                // ---------------------------------------------------------
                // 6. Calculate frontend chart & selected-month daily items
                // ---------------------------------------------------------
                var trajectory = new List<FleetDailyTrajectoryItemDto>();
                // Running total of the surplus across the trajectory, actual days first, then
                // projected ones.
                decimal runningCum = 0m;

                // One item per calendar day of the selected month.
                for (int day = 1; day <= daysInMonth; day++)
                {
                    var dtDay = new DateTime(selectedYear, selectedMonth, day);
                    var dateStr = dtDay.ToString("yyyy-MM-dd");
                    var dayLabel = dtDay.ToString("dd MMM");

                    // A straight-line share of the monthly budget: day 10 of a 30-day month with a
                    // 300,000 budget gives 100,000.
                    decimal benchmark = daysInMonth > 0 ? Math.Round((fullMonthBudgetSurplus / daysInMonth) * day, 2) : 0m;

                    // Days up to the end date use actual figures, and a day with no loads or
                    // diesel shows zeros.
                    if (day <= daysElapsed)
                    {
                        dailyLoads.TryGetValue(day, out var dl);
                        dailyDiesel.TryGetValue(day, out var dd);

                        decimal dayRev = dl?.Revenue ?? 0m;
                        decimal dayCost = dd?.DieselCost ?? 0m;
                        decimal daySurplus = dayRev - dayCost;
                        runningCum += daySurplus;

                        trajectory.Add(new FleetDailyTrajectoryItemDto
                        {
                            Day = day,
                            DateStr = dateStr,
                            DayLabel = dayLabel,
                            IsActual = true,
                            Trips = dl?.Trips ?? 0,
                            LoadedLoads = dl?.LoadedLoads ?? 0,
                            OffloadedLoads = dl?.OffloadedLoads ?? 0,
                            Tonnage = dl?.Tonnage ?? 0m,
                            Revenue = dayRev,
                            DieselCost = dayCost,
                            Surplus = daySurplus,
                            CumulativeSurplus = runningCum,
                            BudgetBenchmark = benchmark
                        });
                    }
                    else
                    {
                        // Days after the end date repeat the daily paces, with counts rounded to
                        // whole numbers, and add the surplus pace to the running total.
                        runningCum += dailySurplusPace;
                        trajectory.Add(new FleetDailyTrajectoryItemDto
                        {
                            Day = day,
                            DateStr = dateStr,
                            DayLabel = dayLabel,
                            IsActual = false,
                            Trips = (int)Math.Round(dailyTripsPace),
                            LoadedLoads = (int)Math.Round(dailyLoadedPace),
                            OffloadedLoads = (int)Math.Round(dailyOffloadedPace),
                            Tonnage = dailyTonnagePace,
                            Revenue = dailyRevenuePace,
                            DieselCost = dailyDieselPace,
                            Surplus = dailySurplusPace,
                            CumulativeSurplus = runningCum,
                            BudgetBenchmark = benchmark
                        });
                    }
                }

                // ---------------------------------------------------------
                // 7. Vehicle Pacing Table Calculations (working through month)
                // ---------------------------------------------------------
                const string vehLoadCurrentSql = @"
                    SELECT 
                        l.REGNO AS RegNo,
                        SUM(COALESCE(l.CINVSUBT, 0)) AS Revenue,
                        COUNT(l.LOADCONNO) AS Trips,
                        SUM(CASE WHEN COALESCE(l.LOADED, 'N') = 'Y' THEN 1 ELSE 0 END) AS LoadedLoads,
                        SUM(CASE WHEN COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y' THEN 1 ELSE 0 END) AS OffloadedLoads
                    FROM loadcons l
                    WHERE l.REGNO IN @RegNos
                      AND COALESCE(l.CANCEL, 'N') != 'Y'
                      AND (COALESCE(l.LOADED, 'N') = 'Y' OR COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
                      AND (
                          (l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE <= @EndOfDay)
                          OR (l.OFFLOADEDDATE >= @MonthStart AND l.OFFLOADEDDATE <= @EndOfDay)
                      )
                    GROUP BY l.REGNO";

                var vehLoadsAgg = await connection.QueryAsync<VehMetricAggDto>(vehLoadCurrentSql, new { RegNos = regNos, MonthStart = monthStart, EndOfDay = endOfDay });
                // Keys are case-insensitive, so truck registrations match regardless of letter
                // case.
                var vehLoads = vehLoadsAgg.ToDictionary(x => x.RegNo!, x => x, StringComparer.OrdinalIgnoreCase);

                const string vehDieselCurrentSql = @"
                    SELECT 
                        d.HORSEREGNO AS RegNo,
                        SUM(COALESCE(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END, 0)) AS DieselCost
                    FROM dieseltrans d
                    WHERE (d.HORSEREGNO IN @RegNos OR d.FLEETNO IN @RegNos)
                      AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                      AND d.ORDERDATE >= @MonthStart AND d.ORDERDATE <= @EndOfDay
                    GROUP BY d.HORSEREGNO";

                var vehDieselAgg = await connection.QueryAsync<VehDieselAggDto>(vehDieselCurrentSql, new { RegNos = regNos, MonthStart = monthStart, EndOfDay = endOfDay });
                // Orders matched through FLEETNO are still grouped under their HORSEREGNO, so they
                // reach a truck only if that value equals its registration. Trucks with no orders
                // get 0 from TryGetValue.
                var vehDiesel = vehDieselAgg.ToDictionary(x => x.RegNo!, x => x.DieselCost, StringComparer.OrdinalIgnoreCase);

                // Selected month specific budget mapping
                var currentMonthBudgetDict = budgets12
                    .Where(b => b.YearNo == selectedYear && b.MonthNo == selectedMonth)
                    .ToDictionary(x => x.CostCode, x => x);
                // The selected month's default budget, used for trucks without a positive budget
                // of their own.
                currentMonthBudgetDict.TryGetValue(-1, out var currentGlobalDefaultBudget);

                var vehiclePacing = new List<FleetVehiclePacingDto>();

                foreach (var t in trucks)
                {
                    vehLoads.TryGetValue(t.RegNo, out var vLoad);
                    vehDiesel.TryGetValue(t.RegNo, out var vDiesel);

                    decimal vRev = vLoad?.Revenue ?? 0m;
                    int vTrips = vLoad?.Trips ?? 0;
                    int vLoaded = vLoad?.LoadedLoads ?? 0;
                    int vOffloaded = vLoad?.OffloadedLoads ?? 0;
                    decimal vCost = vDiesel;
                    decimal vSurplus = vRev - vCost;

                    bool isSuspended = string.Equals(t.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) || t.SuspendedDate.HasValue;
                    // Revenue, diesel cost or trips count as activity here, which is a different
                    // test from the report's.
                    bool hasActivity = vRev > 0 || vCost > 0 || vTrips > 0;

                    // Active trucks always get a row; suspended ones get a row only with activity
                    // this month.
                    if (!isSuspended || hasActivity)
                    {
                        decimal budgetRaw = 0m;
                        // The same budget choice as in the report: the truck's own positive cost
                        // code with a positive budget, else the month's -1 row, else 0.
                        if (t.CostCode.HasValue && t.CostCode.Value > 0 && currentMonthBudgetDict.TryGetValue(t.CostCode.Value, out var bt) && bt.SurplusTotal > 0)
                        {
                            budgetRaw = bt.SurplusTotal;
                        }
                        else if (currentGlobalDefaultBudget != null)
                        {
                            budgetRaw = currentGlobalDefaultBudget.SurplusTotal;
                        }

                        // Prorated like the fleet figure: 62,000 in a 31-day month with 15 days
                        // elapsed gives 30,000.
                        decimal proRatedTarget = budgetRaw > 0 ? Math.Round((budgetRaw / daysInMonth) * daysElapsed, 2) : 0m;

                        decimal vVariance = vSurplus - proRatedTarget;
                        // The daily pace is left unrounded, so the projection keeps full
                        // precision.
                        decimal vDailyPace = daysElapsed > 0 ? vSurplus / daysElapsed : 0m;
                        decimal vProjected = vSurplus + (vDailyPace * daysRemaining);

                        // A surplus of 22,500 against a 30,000 prorated target gives 75.0 %; no
                        // positive target gives 0.
                        double vPacingPct = proRatedTarget > 0 ? Math.Round((double)(vSurplus / proRatedTarget) * 100.0, 1) : 0.0;

                        // Status thresholds on variance: 25,000 or more is "Ahead of Target", 0 up
                        // to that is "On Track", down to −50,000 is "Behind Target", and below
                        // that is "Critical Shortfall". The example above, with a variance of
                        // −7,500, is "Behind Target".
                        string status = "On Track";
                        if (vVariance >= 25000m) status = "Ahead of Target";
                        else if (vVariance >= 0m) status = "On Track";
                        else if (vVariance >= -50000m) status = "Behind Target";
                        else status = "Critical Shortfall";

                        vehiclePacing.Add(new FleetVehiclePacingDto
                        {
                            RegNo = t.RegNo,
                            FleetNo = t.FleetNo,
                            OperationsGroup = t.OperationsGroup,
                            CostGroupName = t.CostGroupName,
                            Trips = vTrips,
                            LoadedLoads = vLoaded,
                            OffloadedLoads = vOffloaded,
                            ActualSurplus = vSurplus,
                            ProRatedTarget = proRatedTarget,
                            MonthlyTarget = budgetRaw,
                            Variance = vVariance,
                            ProjectedMonthEndSurplus = vProjected,
                            PacingPct = vPacingPct,
                            Status = status
                        });
                    }
                }

                // The best variance comes first and the worst shortfall last.
                vehiclePacing = vehiclePacing.OrderByDescending(v => v.Variance).ToList();

                // ---------------------------------------------------------
                // Compile response metrics
                // ---------------------------------------------------------
                decimal summRev12 = twelveMonthTrends.Sum(t => t.Revenue);
                decimal summCost12 = twelveMonthTrends.Sum(t => t.DieselCost);
                decimal summSurplus12 = summRev12 - summCost12;
                decimal summBudget12 = twelveMonthTrends.Sum(t => t.MonthlyBudgetSurplus);
                decimal summVariance12 = summSurplus12 - summBudget12;
                // Averaged over all twelve month items, including months with no activity.
                decimal summAvgMonthly12 = twelveMonthTrends.Count > 0 ? Math.Round(summSurplus12 / twelveMonthTrends.Count, 2) : 0m;

                double summLit12 = twelveMonthTrends.Sum(t => t.Liters);
                double summKm12 = twelveMonthTrends.Sum(t => t.Kilometers);
                double summFc12 = summLit12 > 0 && summKm12 > 0 ? Math.Round(summKm12 / summLit12, 2) : 0.0;

                // In the description, a vehicle filter takes precedence over a group filter.
                var criteriaDesc = !string.IsNullOrWhiteSpace(regNo)
                    ? $"Vehicle {regNo}"
                    : (!string.IsNullOrWhiteSpace(vehGroup)
                        ? $"Operations Group: {vehGroup}"
                        : "All Own Fleet Vehicles");

                // The scenarios scale the daily surplus pace by 0.85 and 1.15 over the remaining
                // days. A current surplus of 120,000 with a pace of 10,000 and 18 days left gives
                // 273,000, 300,000 and 327,000.
                var scenarios = new FleetForecastScenariosDto
                {
                    ConservativeSurplus = currentSurplus + (dailySurplusPace * 0.85m) * daysRemaining,
                    ExpectedSurplus = projectedMonthEndSurplus,
                    OptimisticSurplus = currentSurplus + (dailySurplusPace * 1.15m) * daysRemaining,
                    ConservativeVariance = (currentSurplus + (dailySurplusPace * 0.85m) * daysRemaining) - fullMonthBudgetSurplus,
                    ExpectedVariance = projectedVariance,
                    OptimisticVariance = (currentSurplus + (dailySurplusPace * 1.15m) * daysRemaining) - fullMonthBudgetSurplus
                };

                var response = new FleetTrendsForecastResponseDto
                {
                    CriteriaDescription = criteriaDesc,
                    SelectedMonthLabel = monthStart.ToString("MMMM yyyy"),
                    DaysInMonth = daysInMonth,
                    DaysElapsed = daysElapsed,
                    DaysRemaining = daysRemaining,
                    CurrentRevenue = currentRevenue,
                    CurrentDieselCost = currentDieselCost,
                    CurrentSurplus = currentSurplus,
                    CurrentTrips = currentTrips,
                    CurrentLoadedLoads = currentLoadedLoads,
                    CurrentOffloadedLoads = currentOffloadedLoads,
                    CurrentTonnage = currentTonnage,
                    CurrentLiters = currentLiters,
                    CurrentFuelConsumption = currentFuelCons,
                    DailySurplusPace = dailySurplusPace,
                    DailyRevenuePace = dailyRevenuePace,
                    DailyDieselPace = dailyDieselPace,
                    DailyTonnagePace = dailyTonnagePace,
                    DailyTripsPace = dailyTripsPace,
                    DailyLoadedPace = dailyLoadedPace,
                    DailyOffloadedPace = dailyOffloadedPace,
                    FullMonthBudgetSurplus = fullMonthBudgetSurplus,
                    ProRatedBudgetSurplus = proRatedBudgetSurplus,
                    ProjectedMonthEndSurplus = projectedMonthEndSurplus,
                    ProjectedVariance = projectedVariance,
                    ProjectedPacingPct = projectedPacingPct,
                    ProjectedMonthEndRevenue = projectedMonthEndRevenue,
                    ProjectedMonthEndDiesel = projectedMonthEndDiesel,
                    ProjectedMonthEndTrips = projectedMonthEndTrips,
                    ProjectedMonthEndLoadedLoads = projectedMonthEndLoadedLoads,
                    ProjectedMonthEndOffloadedLoads = projectedMonthEndOffloadedLoads,
                    ProjectedMonthEndTonnage = projectedMonthEndTonnage,
                    RequiredDailySurplus = requiredDailySurplus,
                    IsOnTrackToBudget = isOnTrackToBudget,
                    TwelveMonthTotalRevenue = summRev12,
                    TwelveMonthTotalDiesel = summCost12,
                    TwelveMonthNetSurplus = summSurplus12,
                    TwelveMonthBudgetSurplus = summBudget12,
                    TwelveMonthVariance = summVariance12,
                    TwelveMonthAvgMonthlySurplus = summAvgMonthly12,
                    TwelveMonthAvgKmPerLiter = summFc12,
                    TwelveMonthTrends = twelveMonthTrends,
                    SelectedMonthTrajectory = trajectory,
                    Pipeline = pipelineRes,
                    Scenarios = scenarios,
                    VehiclePacing = vehiclePacing
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to calculate fleet trends and forecast", error = ex.Message });
            }
        }

        /// <summary>
        /// Rounds to whole minutes and shows hours and minutes with no day unit: 89.6 becomes 90,
        /// shown as "1h 30m"; 1500 gives "25h 0m"; 45 gives "45m". Callers pass only non-negative
        /// values and take the absolute value of overdue spans.
        /// </summary>
        private static string FormatMinutes(double totalMinutes)
        {
            int minutesInt = (int)Math.Round(totalMinutes);
            int h = minutesInt / 60;
            int m = minutesInt % 60;
            if (h > 0)
            {
                return $"{h}h {m}m";
            }
            return $"{m}m";
        }

        /// <summary>
        /// Rounds to whole minutes and returns "0m" for zero or less. It shows at most two units
        /// and drops the minutes when days and hours are both present: 1530 gives "1d 1h", 1445
        /// gives "1d 5m", 125 gives "2h 5m", and 120 gives "2h".
        /// </summary>
        private static string FormatDuration(double totalMinutes)
        {
            int mTotal = (int)Math.Round(totalMinutes);
            if (mTotal <= 0) return "0m";

            int d = mTotal / 1440;
            int h = (mTotal % 1440) / 60;
            // 1440 is a multiple of 60, so the minutes left over are the same whether taken from
            // the total or from the remainder after days.
            int m = mTotal % 60;

            if (d > 0)
            {
                if (h > 0) return $"{d}d {h}h";
                if (m > 0) return $"{d}d {m}m";
                return $"{d}d";
            }
            if (h > 0)
            {
                return m > 0 ? $"{h}h {m}m" : $"{h}h";
            }
            return $"{m}m";
        }
    }
}
