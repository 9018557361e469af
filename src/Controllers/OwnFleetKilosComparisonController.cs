/*
 * Serves a monthly own-fleet report that compares, per truck, kilometres captured on dashkilos
 * records against kilometres implied by diesel slip odometer readings and by load consignment
 * readings. GetLookups returns the vehicle groups and the 36 selectable months that feed
 * GetReport's year, month and groupCode parameters. GetReport runs a series of queries over one
 * open connection and turns most result sets into case-insensitive dictionaries keyed by
 * registration. It then walks the truck master list and looks each truck up in those dictionaries.
 * Vehicle rows are rolled up into groups and group totals into one summary, all three levels using
 * the same difference and shortfall rules.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Both route prefixes map to the same two actions, so lookups and report are reachable under
    /// either path.
    /// </summary>
    [ApiController]
    [Route("api/management-reports/own-fleet-kilos-comparison")]
    [Route("api/ownfleet-kilos-comparison")]
    public class OwnFleetKilosComparisonController : ControllerBase
    {
        /// <summary>
        /// Supplies a new connection per request; each action disposes the connection it creates
        /// through a using declaration, so no connection is held between calls.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// The factory is the controller's only state, so every request runs independently of the
        /// others.
        /// </summary>
        public OwnFleetKilosComparisonController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Returns what a client needs before calling GetReport: the selectable vehicle groups with
        /// counts of qualifying trucks, and the last 36 calendar months. Any exception becomes a
        /// 500 response carrying the message text rather than propagating.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            try
            {
                // Open is called only when the state is not already Open, so a connection handed
                // back already open is used as is.
                using var connection = _dbConnectionFactory.CreateConnection();
                if (connection.State != System.Data.ConnectionState.Open) connection.Open();

                // The inner join drops groups that have no qualifying truck, so every returned
                // group has an OwnFleetCount of at least one. A truck counts only when its
                // CRNUMBER equals '999999', it is not suspended (a null SUSPENDED is read as 'N')
                // and its FLEETNO is non-blank, the same truck conditions GetReport uses apart
                // from its registration check. COALESCE replaces only a null description with
                // 'Group ' plus the code.
                var groupsSql = @"
                    SELECT 
                        vg.CODE AS Code, 
                        COALESCE(TRIM(vg.DESCRIPTION), CONCAT('Group ', vg.CODE)) AS Description,
                        COUNT(t.REGISTRATIONO) AS OwnFleetCount
                    FROM vehgroups vg
                    INNER JOIN truckinfo t ON t.VEHGROUP = vg.CODE
                    WHERE COALESCE(vg.SUSPENDED, 'N') != 'Y'
                      AND t.CRNUMBER = '999999'
                      AND COALESCE(t.SUSPENDED, 'N') != 'Y'
                      AND t.FLEETNO IS NOT NULL AND TRIM(t.FLEETNO) <> ''
                    GROUP BY vg.CODE, vg.DESCRIPTION
                    ORDER BY Description ASC";

                var groups = (await connection.QueryAsync<OwnFleetComparisonGroupLookupDto>(groupsSql)).ToList();

                // The list starts at the first day of the current month and steps back one month
                // per pass, giving 36 entries newest first, and only the first has IsCurrentMonth
                // true. Starting from day 1 keeps AddMonths from clamping the day, so stepping
                // back from a 31st never skips or repeats a month.
                var today = DateTime.Today;
                var months = new List<OwnFleetComparisonMonthDto>();
                var cursor = new DateTime(today.Year, today.Month, 1);
                for (int i = 0; i < 36; i++)
                {
                    // Period is the four-digit year followed by the zero-padded month, so month 3
                    // ends in 03 and periods sort correctly as text. Label takes its month name
                    // from the server's current culture.
                    months.Add(new OwnFleetComparisonMonthDto
                    {
                        Year = cursor.Year,
                        Month = cursor.Month,
                        Period = $"{cursor.Year:D4}{cursor.Month:D2}",
                        Label = cursor.ToString("MMMM yyyy"),
                        IsCurrentMonth = (cursor.Year == today.Year && cursor.Month == today.Month)
                    });
                    cursor = cursor.AddMonths(-1);
                }

                return Ok(new
                {
                    Groups = groups,
                    Months = months
                });
            }
            catch (Exception ex)
            {
                // Only the exception message goes back to the caller, with status 500; nothing is
                // logged here.
                return StatusCode(500, new { Error = $"Failed to load lookups: {ex.Message}" });
            }
        }

        /// <summary>
        /// Builds the comparison for one calendar month. loadsKiloMode selects which loads figure
        /// is compared: 'loads_sum', 'continuous_odo', or, for any other value including the
        /// default 'last_load_odo', the first-to-last load odometer span. useFlashFallback lets a
        /// missing end kilo be replaced by the highest flash reading. groupCode only narrows the
        /// truck list.
        /// </summary>
        [HttpGet("report")]
        public async Task<IActionResult> GetReport(
            [FromQuery] int? year = null, 
            [FromQuery] int? month = null, 
            [FromQuery] int? groupCode = null,
            [FromQuery] bool useFlashFallback = false,
            [FromQuery] string loadsKiloMode = "last_load_odo")
        {
            var now = DateTime.Today;
            // Missing parameters fall back independently, so passing only a month reports that
            // month of the current year, using the server's local date.
            int targetYear = year ?? now.Year;
            int targetMonth = month ?? now.Month;

            // Validation runs before the try block and before any connection is opened, so bad
            // input costs no database work and returns 400 rather than 500. The month check also
            // stops the DateTime constructors below from throwing.
            if (targetYear < 2000 || targetYear > 2100) return BadRequest(new { Error = "Invalid year specified." });
            if (targetMonth < 1 || targetMonth > 12) return BadRequest(new { Error = "Invalid month specified." });

            // The window runs from midnight on the first to 23:59:59 on the last day, and the
            // queries compare with >= and <=, so both ends are inclusive. DaysInMonth accounts for
            // leap years, so a leap-year February ends on the 29th.
            var startDate = new DateTime(targetYear, targetMonth, 1, 0, 0, 0);
            var endDate = new DateTime(targetYear, targetMonth, DateTime.DaysInMonth(targetYear, targetMonth), 23, 59, 59);

            // Subtracting a month from the first of the month rolls the year back when needed: a
            // January target gives December of the previous year as the prior month.
            var prevStartDate = startDate.AddMonths(-1);
            int prevYear = prevStartDate.Year;
            int prevMonth = prevStartDate.Month;

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Same open-if-needed step as GetLookups, with the connection disposed when the
                // try block ends.
                if (connection.State != System.Data.ConnectionState.Open) connection.Open();

                // 1. Fetch Trucks (Own Fleet)
                var dynamicParams = new DynamicParameters();
                // The group condition is added to the SQL text only when groupCode is supplied,
                // while its value travels as the @GroupCode parameter. A null VEHGROUP compares as
                // 0, so groupCode=0 selects trucks with no group.
                var groupFilter = "";
                if (groupCode.HasValue)
                {
                    groupFilter = " AND COALESCE(t.VEHGROUP, 0) = @GroupCode ";
                    dynamicParams.Add("GroupCode", groupCode.Value);
                }

                // Defines which trucks the report covers: non-blank registration and fleet number,
                // CRNUMBER equal to '999999', and not suspended. Left joins keep trucks whose
                // group, site or category code has no match, substituting fixed labels; the site
                // falls back to the trimmed SITECODE before 'Main Depot'. Vehicles are later
                // re-sorted inside groups, and groups by name, so this ordering does not reach the
                // response.
                var trucksSql = $@"
                    SELECT 
                        TRIM(t.REGISTRATIONO) AS RegNo,
                        COALESCE(TRIM(t.FLEETNO), '') AS FleetNo,
                        COALESCE(TRIM(t.MAKE), '') AS Make,
                        COALESCE(TRIM(t.model), '') AS Model,
                        COALESCE(t.VEHGROUP, 0) AS GroupCode,
                        COALESCE(NULLIF(TRIM(vg.DESCRIPTION), ''), 'Unassigned / General') AS GroupName,
                        COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), COALESCE(TRIM(t.SITECODE), 'Main Depot')) AS SiteName,
                        COALESCE(NULLIF(TRIM(vc.DESCRIPTION), ''), 'Standard') AS CategoryName
                    FROM truckinfo t
                    LEFT JOIN vehgroups vg ON vg.CODE = t.VEHGROUP
                    LEFT JOIN sites st ON st.CODE = t.SITECODE
                    LEFT JOIN vehcategories vc ON vc.CODE = t.CATEGORY
                    WHERE t.REGISTRATIONO IS NOT NULL AND TRIM(t.REGISTRATIONO) <> ''
                      AND t.CRNUMBER = '999999'
                      AND COALESCE(t.SUSPENDED, 'N') != 'Y'
                      AND t.FLEETNO IS NOT NULL AND TRIM(t.FLEETNO) <> ''
                      {groupFilter}
                    ORDER BY COALESCE(vg.DESCRIPTION, 'ZZZ') ASC, t.FLEETNO ASC, t.REGISTRATIONO ASC";

                // Later queries cover all '999999' trucks whatever groupCode is; this list alone
                // decides which vehicles appear, because the assembly loop iterates it and only
                // looks the other results up.
                var trucks = (await connection.QueryAsync<OwnFleetTruckMasterRow>(trucksSql, dynamicParams)).ToList();

                // 2. Fetch Dashkilos capture records for target AND prev month
                var dashKilosSql = @"
                    SELECT 
                        TRIM(dk.truckreg) AS RegNo,
                        dk.autono AS AutoNo,
                        COALESCE(dk.startkilo, 0) AS StartKilo,
                        COALESCE(dk.endkilo, 0) AS EndKilo,
                        COALESCE(dk.flash1kilo, 0) AS Flash1Kilo,
                        dk.flash1date AS Flash1Date,
                        COALESCE(dk.flash2kilo, 0) AS Flash2Kilo,
                        dk.flash2date AS Flash2Date,
                        COALESCE(dk.flash3kilo, 0) AS Flash3Kilo,
                        dk.flash3date AS Flash3Date,
                        COALESCE(dk.flash4kilo, 0) AS Flash4Kilo,
                        dk.flash4date AS Flash4Date,
                        COALESCE(dk.flash5kilo, 0) AS Flash5Kilo,
                        dk.flash5date AS Flash5Date,
                        COALESCE(prev.endkilo, 0) AS PrevMonthEndKilo,
                        dk.startdate AS StartDate,
                        dk.enddate AS EndDate
                    FROM dashkilos dk
                    LEFT JOIN dashkilos prev 
                        ON TRIM(prev.truckreg) = TRIM(dk.truckreg)
                       AND YEAR(prev.startdate) = @PrevYear 
                       AND MONTH(prev.startdate) = @PrevMonth
                    WHERE YEAR(dk.startdate) = @Year 
                      AND MONTH(dk.startdate) = @Month";

                // Reads capture records whose startdate falls in the target month, each
                // left-joined to any record for the same trimmed registration starting in the
                // previous month to supply PrevMonthEndKilo. Null kilo columns come back as 0, and
                // later code treats 0 as not captured.
                var dashKilosList = (await connection.QueryAsync<DashKiloRawRow>(dashKilosSql, new { Year = targetYear, Month = targetMonth, PrevYear = prevYear, PrevMonth = prevMonth })).ToList();
                // When several rows share a registration (case-insensitive), the one with the
                // highest EndKilo wins, then the highest StartKilo; rows with EndKilo 0 and 154300
                // keep the 154300 row. Blank registrations are dropped, so no key is empty.
                var dashKiloByReg = dashKilosList
                    .Where(x => !string.IsNullOrWhiteSpace(x.RegNo))
                    .GroupBy(x => x.RegNo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.EndKilo).ThenByDescending(r => r.StartKilo).First(), StringComparer.OrdinalIgnoreCase);

                // 3. Fetch Diesel Kilos based on Odo deltas:
                //   PriorOdo = LAST diesel slip of the PREV month for that reg
                //   MinPeriodOdo = FIRST diesel slip of the report's selected month
                //   MaxPeriodOdo = LAST diesel slip of the report's selected month
                var prevMonthStart = new DateTime(prevYear, prevMonth, 1, 0, 0, 0);
                // The previous month's window mirrors the target window: first day at midnight to
                // last day at 23:59:59, both inclusive.
                var prevMonthEnd = new DateTime(prevYear, prevMonth, DateTime.DaysInMonth(prevYear, prevMonth), 23, 59, 59);

                // Totals fuel per registration for the target month, skipping cancelled orders and
                // trucks whose CRNUMBER is not '999999'. Invoiced orders contribute invoiced
                // liters and amount, any other order its ordered figures, with nulls as 0. These
                // totals feed only the order count, liters and cost; diesel kilometres come from
                // the slip odometer queries that follow.
                var dieselSql = @"
                    SELECT 
                        TRIM(d.HORSEREGNO) AS RegNo,
                        COUNT(d.ODERNO) AS OrderCount,
                        SUM(CASE WHEN d.INVOICED = 'Y' THEN COALESCE(d.INVOICELITERS, 0) ELSE COALESCE(d.ORDERLITER, 0) END) AS TotalLiters,
                        SUM(CASE WHEN d.INVOICED = 'Y' THEN COALESCE(d.INVOICEAMOUNT, 0) ELSE COALESCE(d.ORDERAMOUNT, 0) END) AS TotalCost
                    FROM dieseltrans d
                    INNER JOIN truckinfo t ON t.REGISTRATIONO = d.HORSEREGNO
                    WHERE COALESCE(d.CANCELORDER, 'N') != 'Y'
                      AND t.CRNUMBER = '999999'
                      AND d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate
                    GROUP BY d.HORSEREGNO";

                var dieselRows = (await connection.QueryAsync<DieselKiloRawRow>(dieselSql, new { StartDate = startDate, EndDate = endDate })).ToList();

                // Query last slip of prev month
                var prevMonthSlipSql = @"
                    SELECT RegNo, SlipOdo, SlipDate, OrderNo
                    FROM (
                        SELECT 
                            TRIM(d.HORSEREGNO) AS RegNo,
                            d.ODOREADING AS SlipOdo,
                            d.ORDERDATE AS SlipDate,
                            d.ODERNO AS OrderNo,
                            ROW_NUMBER() OVER (PARTITION BY d.HORSEREGNO ORDER BY d.ORDERDATE DESC, d.ODERNO DESC) AS rn
                        FROM dieseltrans d
                        INNER JOIN truckinfo t ON t.REGISTRATIONO = d.HORSEREGNO
                        WHERE d.ORDERDATE >= @PrevStartDate AND d.ORDERDATE <= @PrevEndDate
                          AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                          AND t.CRNUMBER = '999999'
                          AND COALESCE(d.ODOREADING, 0) > 0
                    ) sub
                    WHERE rn = 1";

                // Finds each truck's newest previous-month slip with a positive odometer reading:
                // ROW_NUMBER orders by order date then order number, both descending, and rn = 1
                // keeps the top row, so two slips on the same date are split by the higher order
                // number. Slips with a null or zero reading are excluded and so never become the
                // starting odometer.
                var prevMonthLastSlips = (await connection.QueryAsync<DieselSlipOdoRow>(prevMonthSlipSql, new { PrevStartDate = prevMonthStart, PrevEndDate = prevMonthEnd })).ToList();
                // Keyed by trimmed registration, ignoring case; if two rows end up with the same
                // key the first is kept.
                var prevMonthLastSlipByReg = prevMonthLastSlips
                    .Where(x => !string.IsNullOrWhiteSpace(x.RegNo))
                    .GroupBy(x => x.RegNo.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Query first and last slips of current target month
                var currentMonthSlipsSql = @"
                    SELECT 
                        RegNo,
                        FirstSlipOdo,
                        FirstSlipDate,
                        FirstOrderNo,
                        LastSlipOdo,
                        LastSlipDate,
                        LastOrderNo
                    FROM (
                        SELECT 
                            TRIM(d.HORSEREGNO) AS RegNo,
                            FIRST_VALUE(d.ODOREADING) OVER (PARTITION BY d.HORSEREGNO ORDER BY d.ORDERDATE ASC, d.ODERNO ASC) AS FirstSlipOdo,
                            FIRST_VALUE(d.ORDERDATE) OVER (PARTITION BY d.HORSEREGNO ORDER BY d.ORDERDATE ASC, d.ODERNO ASC) AS FirstSlipDate,
                            FIRST_VALUE(d.ODERNO) OVER (PARTITION BY d.HORSEREGNO ORDER BY d.ORDERDATE ASC, d.ODERNO ASC) AS FirstOrderNo,
                            FIRST_VALUE(d.ODOREADING) OVER (PARTITION BY d.HORSEREGNO ORDER BY d.ORDERDATE DESC, d.ODERNO DESC) AS LastSlipOdo,
                            FIRST_VALUE(d.ORDERDATE) OVER (PARTITION BY d.HORSEREGNO ORDER BY d.ORDERDATE DESC, d.ODERNO DESC) AS LastSlipDate,
                            FIRST_VALUE(d.ODERNO) OVER (PARTITION BY d.HORSEREGNO ORDER BY d.ORDERDATE DESC, d.ODERNO DESC) AS LastOrderNo,
                            ROW_NUMBER() OVER (PARTITION BY d.HORSEREGNO ORDER BY d.ORDERDATE DESC, d.ODERNO DESC) AS rn
                        FROM dieseltrans d
                        INNER JOIN truckinfo t ON t.REGISTRATIONO = d.HORSEREGNO
                        WHERE d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate
                          AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                          AND t.CRNUMBER = '999999'
                          AND COALESCE(d.ODOREADING, 0) > 0
                    ) sub
                    WHERE rn = 1";

                // For the target month, FIRST_VALUE over ascending order yields the first slip's
                // odometer, date and order number, and over descending order the last slip's.
                // Every row of a partition carries the same six values, so keeping rn = 1 leaves
                // one row per registration. With a single slip in the month, first and last are
                // the same slip. Only slips with positive odometer readings take part.
                var currentMonthSlips = (await connection.QueryAsync<CurrentMonthDieselSlipsRow>(currentMonthSlipsSql, new { StartDate = startDate, EndDate = endDate })).ToList();
                var currentMonthSlipsByReg = currentMonthSlips
                    .Where(x => !string.IsNullOrWhiteSpace(x.RegNo))
                    .GroupBy(x => x.RegNo.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Builds one diesel entry per registration by taking the aggregate row and copying
                // slip details onto it: PriorOdo from the previous month's last slip, MinPeriodOdo
                // and MaxPeriodOdo from this month's first and last slips. A truck with no
                // target-month order gets no entry at all, even with previous-month slips, so its
                // diesel kilos end up 0.
                var dieselByReg = dieselRows
                    .Where(x => !string.IsNullOrWhiteSpace(x.RegNo))
                    .GroupBy(x => x.RegNo.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g =>
                    {
                        // The aggregate row object itself is modified and stored; no copy is made.
                        var dt = g.First();
                        if (prevMonthLastSlipByReg.TryGetValue(g.Key, out var prevSlip))
                        {
                            dt.PriorOdo = prevSlip.SlipOdo;
                            dt.PriorSlipDate = prevSlip.SlipDate;
                            dt.PriorOrderNo = prevSlip.OrderNo;
                        }
                        // When either slip lookup misses, those properties stay unset, and the
                        // vehicle loop's HasValue, ?? 0 and greater-than-zero checks treat them
                        // like zero.
                        if (currentMonthSlipsByReg.TryGetValue(g.Key, out var mSlips))
                        {
                            dt.MinPeriodOdo = mSlips.FirstSlipOdo;
                            dt.FirstSlipDate = mSlips.FirstSlipDate;
                            dt.FirstOrderNo = mSlips.FirstOrderNo;
                            dt.MaxPeriodOdo = mSlips.LastSlipOdo;
                            dt.LastSlipDate = mSlips.LastSlipDate;
                            dt.LastOrderNo = mSlips.LastOrderNo;
                        }
                        return dt;
                    }, StringComparer.OrdinalIgnoreCase);

                // 4. Fetch Loads Kilos aggregated per vehicle
                // Only effective if status is NOT 'Cancelled/Blocked' (CANCEL = 'Y')
                // Join using register number or fleet number to match own fleet trucks
                var loadsSql = @"
                    SELECT 
                        TRIM(t.REGISTRATIONO) AS RegNo,
                        COUNT(l.LOADCONNO) AS LoadCount,
                        SUM(CASE WHEN COALESCE(l.KILOOFFLOAD, 0) > 0 THEN 1 ELSE 0 END) AS LoadsWithOdoCount,
                        SUM(COALESCE(l.CINVTONS, 0)) AS TotalTons,
                        SUM(COALESCE(l.CINVSUBT, 0)) AS Turnover,
                        SUM(CASE 
                            WHEN COALESCE(l.KILOOFFLOAD, 0) > COALESCE(l.KILOREADING, 0) 
                                 AND COALESCE(l.KILOREADING, 0) > 0 
                                 AND (l.KILOOFFLOAD - l.KILOREADING) < 50000 
                                THEN (l.KILOOFFLOAD - l.KILOREADING) 
                            WHEN COALESCE(l.TOTALKILO, 0) > 0 AND COALESCE(l.TOTALKILO, 0) < 50000 THEN l.TOTALKILO
                            WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                            ELSE 0 
                        END) AS SumLoadKilos
                    FROM loadcons l
                    INNER JOIN truckinfo t 
                        ON (l.REGNO = t.REGISTRATIONO OR ((l.REGNO IS NULL OR l.REGNO = '') AND l.fleetno = t.FLEETNO))
                    WHERE COALESCE(l.CANCEL, 'N') != 'Y'
                      AND t.CRNUMBER = '999999'
                      AND l.LOADEDDATE >= @StartDate AND l.LOADEDDATE <= @EndDate
                    GROUP BY t.REGISTRATIONO";

                // Aggregates target-month loads per truck, matching a load by registration, or by
                // fleet number when its REGNO is null or empty. Per load, SumLoadKilos takes
                // offload minus loading reading when the offload is higher, the loading reading is
                // positive and the gap is under 50000; else TOTALKILO when between 0 and 50000;
                // else kms when positive; else 0. Readings 80000 and 80450 give 450; a zero
                // loading reading with TOTALKILO 300 gives 300. LoadsWithOdoCount counts loads
                // with a positive offload reading.
                var loadRows = (await connection.QueryAsync<LoadsKiloRawRow>(loadsSql, new { StartDate = startDate, EndDate = endDate })).ToList();

                // Query last load of prev month
                var prevMonthEndedLoadSql = @"
                    SELECT RegNo, EndKilo, LoadDate, LoadConNo
                    FROM (
                        SELECT 
                            TRIM(t.REGISTRATIONO) AS RegNo,
                            COALESCE(l.KILOOFFLOAD, 0) AS EndKilo,
                            l.LOADEDDATE AS LoadDate,
                            CAST(l.LOADCONNO AS CHAR) AS LoadConNo,
                            ROW_NUMBER() OVER (
                                PARTITION BY t.REGISTRATIONO 
                                ORDER BY l.LOADEDDATE DESC, COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) DESC, l.KILOOFFLOAD DESC, l.LOADCONNO DESC
                            ) AS rn
                        FROM loadcons l
                        INNER JOIN truckinfo t 
                            ON (l.REGNO = t.REGISTRATIONO OR ((l.REGNO IS NULL OR l.REGNO = '') AND l.fleetno = t.FLEETNO))
                        WHERE l.LOADEDDATE >= @PrevStartDate AND l.LOADEDDATE <= @PrevEndDate
                          AND COALESCE(l.CANCEL, 'N') != 'Y'
                          AND t.CRNUMBER = '999999'
                          AND COALESCE(l.KILOOFFLOAD, 0) > 0
                    ) sub
                    WHERE rn = 1";

                // Picks each truck's newest previous-month load with a positive offload reading,
                // ordering by loaded date, then offloaded date (the loaded date when null), then
                // offload reading and consignment number, all descending. LOADCONNO is cast to
                // text so it fills the string LoadConNo.
                var prevMonthLastLoads = (await connection.QueryAsync<LoadSlipOdoRow>(prevMonthEndedLoadSql, new { PrevStartDate = prevMonthStart, PrevEndDate = prevMonthEnd })).ToList();
                // Keyed the same way as the slip dictionaries: trimmed registration,
                // case-insensitive, first row kept.
                var prevMonthLastLoadByReg = prevMonthLastLoads
                    .Where(x => !string.IsNullOrWhiteSpace(x.RegNo))
                    .GroupBy(x => x.RegNo.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Query current month first and last loads (START and END of the calendar month)
                var currentMonthEndedLoadsSql = @"
                    SELECT 
                        RegNo,
                        FirstLoadStartKilo,
                        FirstLoadDate,
                        FirstLoadConNo,
                        LastLoadEndKilo,
                        LastLoadDate,
                        LastLoadConNo
                    FROM (
                        SELECT 
                            TRIM(t.REGISTRATIONO) AS RegNo,
                            FIRST_VALUE(CASE WHEN COALESCE(l.KILOREADING, 0) > 0 THEN l.KILOREADING ELSE l.KILOOFFLOAD END) 
                                OVER (PARTITION BY t.REGISTRATIONO ORDER BY l.LOADEDDATE ASC, COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) ASC, l.KILOOFFLOAD ASC, l.LOADCONNO ASC) AS FirstLoadStartKilo,
                            FIRST_VALUE(l.LOADEDDATE) 
                                OVER (PARTITION BY t.REGISTRATIONO ORDER BY l.LOADEDDATE ASC, COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) ASC, l.KILOOFFLOAD ASC, l.LOADCONNO ASC) AS FirstLoadDate,
                            FIRST_VALUE(CAST(l.LOADCONNO AS CHAR)) 
                                OVER (PARTITION BY t.REGISTRATIONO ORDER BY l.LOADEDDATE ASC, COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) ASC, l.KILOOFFLOAD ASC, l.LOADCONNO ASC) AS FirstLoadConNo,
                            FIRST_VALUE(l.KILOOFFLOAD) 
                                OVER (PARTITION BY t.REGISTRATIONO ORDER BY l.LOADEDDATE DESC, COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) DESC, l.KILOOFFLOAD DESC, l.LOADCONNO DESC) AS LastLoadEndKilo,
                            FIRST_VALUE(l.LOADEDDATE) 
                                OVER (PARTITION BY t.REGISTRATIONO ORDER BY l.LOADEDDATE DESC, COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) DESC, l.KILOOFFLOAD DESC, l.LOADCONNO DESC) AS LastLoadDate,
                            FIRST_VALUE(CAST(l.LOADCONNO AS CHAR)) 
                                OVER (PARTITION BY t.REGISTRATIONO ORDER BY l.LOADEDDATE DESC, COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) DESC, l.KILOOFFLOAD DESC, l.LOADCONNO DESC) AS LastLoadConNo,
                            ROW_NUMBER() OVER (PARTITION BY t.REGISTRATIONO ORDER BY l.LOADEDDATE DESC, COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) DESC, l.KILOOFFLOAD DESC, l.LOADCONNO DESC) AS rn
                        FROM loadcons l
                        INNER JOIN truckinfo t 
                            ON (l.REGNO = t.REGISTRATIONO OR ((l.REGNO IS NULL OR l.REGNO = '') AND l.fleetno = t.FLEETNO))
                        WHERE l.LOADEDDATE >= @StartDate AND l.LOADEDDATE <= @EndDate
                          AND COALESCE(l.CANCEL, 'N') != 'Y'
                          AND t.CRNUMBER = '999999'
                          AND COALESCE(l.KILOOFFLOAD, 0) > 0
                    ) sub
                    WHERE rn = 1";

                // Per truck in the target month, the first load's start kilo is its loading
                // reading when positive and otherwise its offload reading; the last load's end
                // kilo is its offload reading. First and last use the same four-key order,
                // ascending and descending. Only loads with a positive offload reading qualify, so
                // both the first start kilo and the last end kilo are always positive.
                var currentMonthEndedLoadsList = (await connection.QueryAsync<CurrentMonthLoadSlipsRow>(currentMonthEndedLoadsSql, new { StartDate = startDate, EndDate = endDate })).ToList();
                var currentMonthLoadSlipsByReg = currentMonthEndedLoadsList
                    .Where(x => !string.IsNullOrWhiteSpace(x.RegNo))
                    .GroupBy(x => x.RegNo.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Same pattern as the diesel dictionary: only trucks with target-month loads get
                // an entry, with odometer details copied onto the aggregate row. The vehicle loop
                // reads odometers from the slip dictionaries directly, so this row supplies the
                // counts, tons, turnover and SumLoadKilos.
                var loadsByReg = loadRows
                    .Where(x => !string.IsNullOrWhiteSpace(x.RegNo))
                    .GroupBy(x => x.RegNo.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g =>
                    {
                        var dt = g.First();
                        if (prevMonthLastLoadByReg.TryGetValue(g.Key, out var prevLoad))
                        {
                            dt.PrevMonthEndKilo = prevLoad.EndKilo;
                            dt.PrevLoadDate = prevLoad.LoadDate;
                            dt.PrevLoadConNo = prevLoad.LoadConNo;
                        }
                        if (currentMonthLoadSlipsByReg.TryGetValue(g.Key, out var mLoad))
                        {
                            dt.MinLoadOdo = mLoad.FirstLoadStartKilo;
                            dt.FirstLoadDate = mLoad.FirstLoadDate;
                            dt.FirstLoadConNo = mLoad.FirstLoadConNo;
                            dt.MaxLoadOdo = mLoad.LastLoadEndKilo;
                            dt.LastLoadDate = mLoad.LastLoadDate;
                            dt.LastLoadConNo = mLoad.LastLoadConNo;
                        }
                        return dt;
                    }, StringComparer.OrdinalIgnoreCase);

                // 5. Fetch raw loads in the month grouped to compute continuous topline end-to-end odo delta
                // On-load = KILOREADING, On-offload = KILOOFFLOAD, Total Kilos = TOTALKILO
                var loadOdoSql = @"
                    SELECT 
                        TRIM(t.REGISTRATIONO) AS RegNo,
                        CAST(l.LOADCONNO AS CHAR) AS LoadConNo,
                        l.LOADEDDATE AS LoadedDate,
                        COALESCE(l.KILOREADING, 0) AS StartOdo,
                        COALESCE(l.KILOOFFLOAD, 0) AS EndOdo,
                        COALESCE(l.TOTALKILO, 0) AS TotalKilo
                    FROM loadcons l
                    INNER JOIN truckinfo t 
                        ON (l.REGNO = t.REGISTRATIONO OR ((l.REGNO IS NULL OR l.REGNO = '') AND l.fleetno = t.FLEETNO))
                    WHERE COALESCE(l.CANCEL, 'N') != 'Y'
                      AND t.CRNUMBER = '999999'
                      AND l.LOADEDDATE >= @StartDate AND l.LOADEDDATE <= @EndDate
                    ORDER BY t.REGISTRATIONO ASC, l.LOADEDDATE ASC, l.LOADCONNO ASC";

                // Lists every target-month load, ordered per truck by loaded date then consignment
                // number, for the continuous odometer walk below; null readings come back as 0.
                var detailLoadRows = (await connection.QueryAsync<DetailLoadOdoRow>(loadOdoSql, new { StartDate = startDate, EndDate = endDate })).ToList();

                // Finds each truck's last load before the target month with a positive offload
                // reading, with no lower date bound, to seed the walk's running odometer.
                var priorOdoSql = @"
                    SELECT RegNo, KiloOffload
                    FROM (
                        SELECT 
                            TRIM(t.REGISTRATIONO) AS RegNo, 
                            COALESCE(l.KILOOFFLOAD, 0) AS KiloOffload,
                            ROW_NUMBER() OVER (
                                PARTITION BY t.REGISTRATIONO 
                                ORDER BY l.LOADEDDATE DESC, COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) DESC, l.KILOOFFLOAD DESC, l.LOADCONNO DESC
                            ) AS rn
                        FROM loadcons l
                        INNER JOIN truckinfo t 
                            ON (l.REGNO = t.REGISTRATIONO OR ((l.REGNO IS NULL OR l.REGNO = '') AND l.fleetno = t.FLEETNO))
                        WHERE l.LOADEDDATE < @StartDate 
                          AND COALESCE(l.CANCEL, 'N') != 'Y' 
                          AND t.CRNUMBER = '999999'
                          AND COALESCE(l.KILOOFFLOAD, 0) > 0
                    ) sub
                    WHERE rn = 1";

                var priorOdoRows = (await connection.QueryAsync<PriorLoadOdoRow>(priorOdoSql, new { StartDate = startDate })).ToList();
                // A truck with no earlier load has no entry; TryGetValue then leaves lastOdo at 0,
                // so the walk's first trip is measured from that load's own readings.
                var priorOdoMap = priorOdoRows
                    .Where(x => !string.IsNullOrWhiteSpace(x.RegNo))
                    .GroupBy(x => x.RegNo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().KiloOffload, StringComparer.OrdinalIgnoreCase);

                var loadsContinuousByReg = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                // Walks each truck's loads in date order, measuring each trip from the previous
                // known offload reading so distance between loads is counted. Prior offload
                // 100000, a load ending at 100300, a load without readings but TOTALKILO 200, then
                // a load ending at 100900 give 300 + 200 + 600 = 1100.
                foreach (var grp in detailLoadRows.GroupBy(x => x.RegNo, StringComparer.OrdinalIgnoreCase))
                {
                    var regKey = grp.Key;
                    priorOdoMap.TryGetValue(regKey, out var lastOdo);
                    double rangeTotal = 0;
                    foreach (var r in grp)
                    {
                        double tripKilo = 0;
                        // A reading at or below the running odometer, or one 50000 or more above
                        // it, fails here and falls through to the load's own loading and offload
                        // readings.
                        if (lastOdo > 0 && r.EndOdo > lastOdo && (r.EndOdo - lastOdo) < 50000)
                        {
                            tripKilo = r.EndOdo - lastOdo;
                        }
                        else if (r.EndOdo > r.StartOdo && r.StartOdo > 0 && (r.EndOdo - r.StartOdo) < 50000)
                        {
                            tripKilo = r.EndOdo - r.StartOdo;
                        }
                        else if (r.TotalKilo > 0)
                        {
                            tripKilo = r.TotalKilo;
                        }
                        rangeTotal += tripKilo;

                        // Only a positive offload reading moves the running odometer, so a load
                        // without one leaves the previous reading as the baseline; any positive
                        // reading replaces it, even a lower one.
                        if (r.EndOdo > 0)
                        {
                            lastOdo = r.EndOdo;
                        }
                    }
                    // Trucks with no target-month load get no entry here, and the vehicle loop
                    // then falls back to the summed load kilos.
                    loadsContinuousByReg[regKey] = rangeTotal;
                }

                // 5. Structure Vehicles
                var vehiclesList = new List<OwnFleetVehicleKiloComparisonDto>();
                // Every truck in the master list produces one vehicle row, even with no diesel,
                // loads or capture record; failed lookups leave the out variables null or 0.
                foreach (var truck in trucks)
                {
                    // A null registration becomes empty, which matches no key because each
                    // dictionary dropped blank registrations.
                    var reg = truck.RegNo ?? "";
                    dashKiloByReg.TryGetValue(reg, out var dkRow);
                    dieselByReg.TryGetValue(reg, out var dsRow);
                    loadsByReg.TryGetValue(reg, out var ldRow);
                    loadsContinuousByReg.TryGetValue(reg, out double loadsContinuousKilos);

                    double dieselStartOdo = 0;
                    DateTime? dieselStartSlipDate = null;
                    int? dieselStartOrderNo = null;
                    string dieselStartSlipSource = "";

                    // The diesel start prefers the previous month's last slip, so distance between
                    // that slip and this month's first slip is counted; this month's first slip is
                    // the fallback. With neither, the start stays 0 and the source text stays
                    // empty.
                    if (dsRow != null && dsRow.PriorOdo.HasValue && dsRow.PriorOdo.Value > 0)
                    {
                        dieselStartOdo = dsRow.PriorOdo.Value;
                        dieselStartSlipDate = dsRow.PriorSlipDate;
                        dieselStartOrderNo = dsRow.PriorOrderNo;
                        dieselStartSlipSource = "Prev Month Last Slip";
                    }
                    else if (dsRow != null && dsRow.MinPeriodOdo.HasValue && dsRow.MinPeriodOdo.Value > 0)
                    {
                        dieselStartOdo = dsRow.MinPeriodOdo.Value;
                        dieselStartSlipDate = dsRow.FirstSlipDate;
                        dieselStartOrderNo = dsRow.FirstOrderNo;
                        dieselStartSlipSource = "Current Month First Slip";
                    }

                    double dieselEndOdo = dsRow?.MaxPeriodOdo ?? 0;
                    DateTime? dieselEndSlipDate = dsRow?.LastSlipDate;
                    int? dieselEndOrderNo = dsRow?.LastOrderNo;

                    // Diesel kilos are end minus start, rounded, only when the start is positive
                    // and the end is higher, otherwise 0. A prior slip of 120000 and a last slip
                    // of 125400 give 5400. When the start comes from this month's only slip, start
                    // equals end and the result is 0.
                    double dieselKilos = dieselEndOdo > dieselStartOdo && dieselStartOdo > 0 
                        ? Math.Round(dieselEndOdo - dieselStartOdo, 0) : 0;

                    double loadsStartOdo = 0;
                    DateTime? loadsStartDate = null;
                    string loadsStartLoadNo = "";
                    string loadsStartSource = "";

                    prevMonthLastLoadByReg.TryGetValue(reg, out var prevLoad);
                    currentMonthLoadSlipsByReg.TryGetValue(reg, out var monthLoads);

                    // The loads start follows the same preference: the previous month's last
                    // offload reading, else this month's first load start kilo.
                    if (prevLoad != null && prevLoad.EndKilo > 0)
                    {
                        loadsStartOdo = prevLoad.EndKilo;
                        loadsStartDate = prevLoad.LoadDate;
                        loadsStartLoadNo = prevLoad.LoadConNo ?? "";
                        loadsStartSource = "Prev Month Last Load End Kilo";
                    }
                    else if (monthLoads != null && monthLoads.FirstLoadStartKilo > 0)
                    {
                        loadsStartOdo = monthLoads.FirstLoadStartKilo;
                        loadsStartDate = monthLoads.FirstLoadDate;
                        loadsStartLoadNo = monthLoads.FirstLoadConNo ?? "";
                        loadsStartSource = "Current Month First Load";
                    }

                    double loadsEndOdo = monthLoads?.LastLoadEndKilo ?? 0;
                    DateTime? loadsEndDate = monthLoads?.LastLoadDate;
                    string loadsEndLoadNo = monthLoads?.LastLoadConNo ?? "";

                    // Rounded span from the loads start to the last load's offload reading; 0 when
                    // the start is missing or the end is not higher.
                    double monthMinMaxKilos = loadsEndOdo > loadsStartOdo && loadsStartOdo > 0 
                        ? Math.Round(loadsEndOdo - loadsStartOdo, 0) : 0;
                    double monthSumKilos = Math.Round(ldRow?.SumLoadKilos ?? 0, 0);
                    // The continuous figure falls back to the summed per-load kilos when the walk
                    // gave 0 or had no entry for the truck.
                    double loadsContinuousKilosRound = Math.Round(loadsContinuousKilos > 0 ? loadsContinuousKilos : monthSumKilos, 0);

                    double loadsKilos;
                    // Mode names are compared ignoring case; an unrecognised mode uses the
                    // start-to-end span without any error.
                    if (string.Equals(loadsKiloMode, "loads_sum", StringComparison.OrdinalIgnoreCase))
                    {
                        loadsKilos = monthSumKilos;
                    }
                    else if (string.Equals(loadsKiloMode, "continuous_odo", StringComparison.OrdinalIgnoreCase))
                    {
                        loadsKilos = loadsContinuousKilosRound;
                    }
                    else
                    {
                        loadsKilos = monthMinMaxKilos;
                    }

                    // The captured start is the record's own start kilo, or the previous month's
                    // end kilo when that start is 0; without a capture record every captured value
                    // is 0.
                    double capturedStartKilo = dkRow != null 
                        ? (dkRow.StartKilo > 0 ? dkRow.StartKilo : dkRow.PrevMonthEndKilo) 
                        : 0;
                    // A record with no end kilo yields 0, which IsEndKiloCaptured and the fallback
                    // rule treat as not captured.
                    double capturedEndKilo = dkRow?.EndKilo ?? 0;
                    
                    // Takes the highest of the five flash readings regardless of their dates;
                    // unset flashes arrive as 0 and never win over a positive one.
                    double latestFlash = dkRow != null 
                        ? Math.Max(dkRow.Flash1Kilo, Math.Max(dkRow.Flash2Kilo, Math.Max(dkRow.Flash3Kilo, Math.Max(dkRow.Flash4Kilo, dkRow.Flash5Kilo))))
                        : 0;

                    // Needs both readings positive and the end not below the start; equal readings
                    // give 0.
                    double strictKilos = (capturedEndKilo > 0 && capturedStartKilo > 0 && capturedEndKilo >= capturedStartKilo) 
                        ? Math.Round(capturedEndKilo - capturedStartKilo, 0) : 0;
                        
                    double flashKilos = (latestFlash > 0 && capturedStartKilo > 0 && latestFlash >= capturedStartKilo) 
                        ? Math.Round(latestFlash - capturedStartKilo, 0) : 0;

                    bool usedFlashFallback = false;
                    double capturedKilos = strictKilos;
                    // The flash figure replaces the strict one only when the caller asks for it
                    // and the end kilo is missing, so a captured end kilo always wins. A start of
                    // 0 with a previous end of 200000, no end kilo and a highest flash of 203000
                    // gives 3000, flagged through UsedFlashFallback.
                    if (useFlashFallback && capturedEndKilo <= 0 && flashKilos > 0)
                    {
                        capturedKilos = flashKilos;
                        usedFlashFallback = true;
                    }

                    // Differences are captured minus the other source, so a negative value means
                    // fewer captured kilometres: captured 5000 against diesel 5400 gives -400 and
                    // -7.41 percent.
                    double diffVsDiesel = Math.Round(capturedKilos - dieselKilos, 0);
                    // With a zero base the percentage is 100 when the compared kilos are positive
                    // and 0 otherwise, which avoids dividing by zero; the loads and group
                    // percentages follow the same rule.
                    double diffVsDieselPct = dieselKilos > 0 ? Math.Round(((capturedKilos - dieselKilos) / dieselKilos) * 100.0, 2) : (capturedKilos > 0 ? 100 : 0);

                    double diffVsLoads = Math.Round(capturedKilos - loadsKilos, 0);
                    double diffVsLoadsPct = loadsKilos > 0 ? Math.Round(((capturedKilos - loadsKilos) / loadsKilos) * 100.0, 2) : (capturedKilos > 0 ? 100 : 0);

                    double loadsVsDieselDiff = Math.Round(loadsKilos - dieselKilos, 0);
                    double loadsVsDieselPct = dieselKilos > 0 ? Math.Round(((loadsKilos - dieselKilos) / dieselKilos) * 100.0, 2) : (loadsKilos > 0 ? 100 : 0);

                    // A vehicle is short when captured kilos fall below either source; equal
                    // counts as OK, and with no diesel or loads kilos it can never be short
                    // because captured kilos are never negative.
                    bool isLessThanDiesel = capturedKilos < dieselKilos;
                    bool isLessThanLoads = capturedKilos < loadsKilos;
                    bool hasShortfall = isLessThanDiesel || isLessThanLoads;

                    // LESS_THAN_BOTH takes precedence over the two single-source statuses.
                    string statusMsg = "OK";
                    if (isLessThanDiesel && isLessThanLoads) statusMsg = "LESS_THAN_BOTH";
                    else if (isLessThanDiesel) statusMsg = "LESS_THAN_DIESEL";
                    else if (isLessThanLoads) statusMsg = "LESS_THAN_LOADS";

                    // Dates become yyyy-MM-dd or empty, missing order numbers become 0, and
                    // liters, cost, tons and turnover are rounded to two decimals. LoadsMinOdo and
                    // LoadsMaxOdo repeat the chosen loads start and end odometers.
                    vehiclesList.Add(new OwnFleetVehicleKiloComparisonDto
                    {
                        RegNo = reg,
                        FleetNo = truck.FleetNo,
                        Make = truck.Make,
                        Model = truck.Model,
                        GroupCode = truck.GroupCode,
                        GroupName = truck.GroupName,
                        SiteName = truck.SiteName,
                        CategoryName = truck.CategoryName,

                        DieselStartOdo = dieselStartOdo,
                        DieselStartSlipDate = dieselStartSlipDate?.ToString("yyyy-MM-dd") ?? "",
                        DieselStartOrderNo = dieselStartOrderNo ?? 0,
                        DieselStartSlipSource = dieselStartSlipSource,
                        DieselEndOdo = dieselEndOdo,
                        DieselEndSlipDate = dieselEndSlipDate?.ToString("yyyy-MM-dd") ?? "",
                        DieselEndOrderNo = dieselEndOrderNo ?? 0,
                        DieselKilos = dieselKilos,
                        DieselOrderCount = dsRow?.OrderCount ?? 0,
                        DieselLiters = Math.Round(dsRow?.TotalLiters ?? 0, 2),
                        DieselCost = Math.Round(dsRow?.TotalCost ?? 0, 2),

                        LoadsCount = ldRow?.LoadCount ?? 0,
                        LoadsWithOdoCount = ldRow?.LoadsWithOdoCount ?? 0,
                        LoadsStartOdo = loadsStartOdo,
                        LoadsStartDate = loadsStartDate?.ToString("yyyy-MM-dd") ?? "",
                        LoadsStartLoadNo = loadsStartLoadNo,
                        LoadsStartSource = loadsStartSource,
                        LoadsEndOdo = loadsEndOdo,
                        LoadsEndDate = loadsEndDate?.ToString("yyyy-MM-dd") ?? "",
                        LoadsEndLoadNo = loadsEndLoadNo,
                        LoadsMinOdo = loadsStartOdo,
                        LoadsMaxOdo = loadsEndOdo,
                        LoadsSumKilos = monthSumKilos,
                        LoadsContinuousKilos = loadsContinuousKilosRound,
                        LoadsKilos = loadsKilos,
                        LoadsTons = Math.Round(ldRow?.TotalTons ?? 0, 2),
                        LoadsTurnover = Math.Round(ldRow?.Turnover ?? 0, 2),

                        CapturedStartKilo = capturedStartKilo,
                        CapturedEndKilo = capturedEndKilo,
                        LatestFlashKilo = latestFlash,
                        StrictCapturedKilos = strictKilos,
                        FlashCapturedKilos = flashKilos,
                        CapturedKilos = capturedKilos,
                        UsedFlashFallback = usedFlashFallback,
                        HasCaptureRecord = dkRow != null,
                        IsEndKiloCaptured = capturedEndKilo > 0.0,

                        DiffVsDiesel = diffVsDiesel,
                        DiffVsDieselPct = diffVsDieselPct,
                        DiffVsLoads = diffVsLoads,
                        DiffVsLoadsPct = diffVsLoadsPct,
                        LoadsVsDieselDiff = loadsVsDieselDiff,
                        LoadsVsDieselPct = loadsVsDieselPct,

                        IsLessThanDiesel = isLessThanDiesel,
                        IsLessThanLoads = isLessThanLoads,
                        HasShortfall = hasShortfall,
                        ShortfallStatus = statusMsg
                    });
                }

                // 6. Group by GroupName
                var groupsList = vehiclesList
                    .GroupBy(v => new { v.GroupCode, v.GroupName })
                    .Select(g =>
                    {
                        // Vehicles are grouped on code and name together and ordered by fleet
                        // number then registration. Group totals sum the already rounded vehicle
                        // figures, and differences and status are recomputed from those totals, so
                        // a group's totals can be not short while some of its vehicles are.
                        var gVehicles = g.OrderBy(v => v.FleetNo).ThenBy(v => v.RegNo).ToList();

                        double gDieselKilos = Math.Round(gVehicles.Sum(v => v.DieselKilos), 0);
                        double gLoadsKilos = Math.Round(gVehicles.Sum(v => v.LoadsKilos), 0);
                        double gLoadsSumKilos = Math.Round(gVehicles.Sum(v => v.LoadsSumKilos), 0);
                        double gLoadsContinuousKilos = Math.Round(gVehicles.Sum(v => v.LoadsContinuousKilos), 0);
                        double gCapturedKilos = Math.Round(gVehicles.Sum(v => v.CapturedKilos), 0);

                        double gDiffVsDiesel = Math.Round(gCapturedKilos - gDieselKilos, 0);
                        double gDiffVsDieselPct = gDieselKilos > 0 ? Math.Round(((gCapturedKilos - gDieselKilos) / gDieselKilos) * 100.0, 2) : (gCapturedKilos > 0 ? 100 : 0);

                        double gDiffVsLoads = Math.Round(gCapturedKilos - gLoadsKilos, 0);
                        double gDiffVsLoadsPct = gLoadsKilos > 0 ? Math.Round(((gCapturedKilos - gLoadsKilos) / gLoadsKilos) * 100.0, 2) : (gCapturedKilos > 0 ? 100 : 0);

                        double gLoadsVsDieselDiff = Math.Round(gLoadsKilos - gDieselKilos, 0);
                        double gLoadsVsDieselPct = gDieselKilos > 0 ? Math.Round(((gLoadsKilos - gDieselKilos) / gDieselKilos) * 100.0, 2) : (gLoadsKilos > 0 ? 100 : 0);

                        // Group shortfall compares totals only, so one vehicle's surplus can
                        // offset another's deficit.
                        bool gIsLessThanDiesel = gCapturedKilos < gDieselKilos;
                        bool gIsLessThanLoads = gCapturedKilos < gLoadsKilos;
                        int gShortfallVehCount = gVehicles.Count(v => v.HasShortfall);
                        
                        // VEHICLE_SHORTFALLS marks a group whose totals are not short but which
                        // holds at least one short vehicle; it is checked last so total-level
                        // statuses take precedence.
                        string gStatusMsg = "OK";
                        if (gIsLessThanDiesel && gIsLessThanLoads) gStatusMsg = "LESS_THAN_BOTH";
                        else if (gIsLessThanDiesel) gStatusMsg = "LESS_THAN_DIESEL";
                        else if (gIsLessThanLoads) gStatusMsg = "LESS_THAN_LOADS";
                        else if (gShortfallVehCount > 0) gStatusMsg = "VEHICLE_SHORTFALLS";

                        // ActiveVehicleCount counts vehicles with any positive kilos;
                        // UncapturedEndKiloCount counts vehicles that show diesel or loads kilos
                        // but have no end kilo captured.
                        return new OwnFleetGroupKiloComparisonDto
                        {
                            GroupCode = g.Key.GroupCode,
                            GroupName = g.Key.GroupName,
                            VehicleCount = gVehicles.Count,
                            ActiveVehicleCount = gVehicles.Count(v => v.DieselKilos > 0 || v.LoadsKilos > 0 || v.CapturedKilos > 0),
                            ShortfallVehicleCount = gShortfallVehCount,
                            LessThanDieselVehicleCount = gVehicles.Count(v => v.IsLessThanDiesel),
                            LessThanLoadsVehicleCount = gVehicles.Count(v => v.IsLessThanLoads),
                            UncapturedEndKiloCount = gVehicles.Count(v => !v.IsEndKiloCaptured && (v.DieselKilos > 0 || v.LoadsKilos > 0)),

                            DieselKilos = gDieselKilos,
                            DieselOrderCount = gVehicles.Sum(v => v.DieselOrderCount),
                            DieselLiters = Math.Round(gVehicles.Sum(v => v.DieselLiters), 2),
                            DieselCost = Math.Round(gVehicles.Sum(v => v.DieselCost), 2),

                            LoadsKilos = gLoadsKilos,
                            LoadsSumKilos = gLoadsSumKilos,
                            LoadsContinuousKilos = gLoadsContinuousKilos,
                            LoadsCount = gVehicles.Sum(v => v.LoadsCount),
                            LoadsWithOdoCount = gVehicles.Sum(v => v.LoadsWithOdoCount),
                            LoadsTons = Math.Round(gVehicles.Sum(v => v.LoadsTons), 2),
                            LoadsTurnover = Math.Round(gVehicles.Sum(v => v.LoadsTurnover), 2),

                            CapturedKilos = gCapturedKilos,
                            StrictCapturedKilos = Math.Round(gVehicles.Sum(v => v.StrictCapturedKilos), 0),
                            FlashCapturedKilos = Math.Round(gVehicles.Sum(v => v.FlashCapturedKilos), 0),

                            DiffVsDiesel = gDiffVsDiesel,
                            DiffVsDieselPct = gDiffVsDieselPct,
                            DiffVsLoads = gDiffVsLoads,
                            DiffVsLoadsPct = gDiffVsLoadsPct,
                            LoadsVsDieselDiff = gLoadsVsDieselDiff,
                            LoadsVsDieselPct = gLoadsVsDieselPct,

                            IsLessThanDiesel = gIsLessThanDiesel,
                            IsLessThanLoads = gIsLessThanLoads,
                            HasShortfall = gIsLessThanDiesel || gIsLessThanLoads,
                            HasVehicleShortfalls = gShortfallVehCount > 0,
                            ShortfallStatus = gStatusMsg,

                            Vehicles = gVehicles
                        };
                    })
                    .OrderBy(g => g.GroupName)
                    .ToList();

                // 7. Top level summary report
                double tDieselKilos = Math.Round(groupsList.Sum(g => g.DieselKilos), 0);
                // Report totals sum the group totals, which already sum rounded vehicle figures,
                // and apply the same difference and percentage rules a third time.
                double tLoadsKilos = Math.Round(groupsList.Sum(g => g.LoadsKilos), 0);
                double tCapturedKilos = Math.Round(groupsList.Sum(g => g.CapturedKilos), 0);

                double tDiffVsDiesel = Math.Round(tCapturedKilos - tDieselKilos, 0);
                double tDiffVsDieselPct = tDieselKilos > 0 ? Math.Round(((tCapturedKilos - tDieselKilos) / tDieselKilos) * 100.0, 2) : (tCapturedKilos > 0 ? 100 : 0);

                double tDiffVsLoads = Math.Round(tCapturedKilos - tLoadsKilos, 0);
                double tDiffVsLoadsPct = tLoadsKilos > 0 ? Math.Round(((tCapturedKilos - tLoadsKilos) / tLoadsKilos) * 100.0, 2) : (tCapturedKilos > 0 ? 100 : 0);

                double tLoadsVsDieselDiff = Math.Round(tLoadsKilos - tDieselKilos, 0);
                double tLoadsVsDieselPct = tDieselKilos > 0 ? Math.Round(((tLoadsKilos - tDieselKilos) / tDieselKilos) * 100.0, 2) : (tLoadsKilos > 0 ? 100 : 0);

                // GroupsWithShortfall counts a group that is short by its totals or holds any
                // short vehicle; the vehicle counts come from the flat vehicle list, which holds
                // the same vehicles as the groups.
                var summary = new OwnFleetKiloComparisonSummaryDto
                {
                    Year = targetYear,
                    Month = targetMonth,
                    Period = $"{targetYear:D4}{targetMonth:D2}",
                    PeriodLabel = startDate.ToString("MMMM yyyy"),
                    StartDate = startDate.ToString("yyyy-MM-dd"),
                    EndDate = endDate.ToString("yyyy-MM-dd"),

                    TotalGroups = groupsList.Count,
                    GroupsWithShortfall = groupsList.Count(g => g.HasShortfall || g.HasVehicleShortfalls),
                    TotalVehicles = vehiclesList.Count,
                    ActiveVehicles = vehiclesList.Count(v => v.DieselKilos > 0 || v.LoadsKilos > 0 || v.CapturedKilos > 0),
                    VehiclesWithShortfall = vehiclesList.Count(v => v.HasShortfall),
                    VehiclesLessThanDiesel = vehiclesList.Count(v => v.IsLessThanDiesel),
                    VehiclesLessThanLoads = vehiclesList.Count(v => v.IsLessThanLoads),
                    UncapturedEndKiloVehicles = vehiclesList.Count(v => !v.IsEndKiloCaptured && (v.DieselKilos > 0 || v.LoadsKilos > 0)),

                    TotalDieselKilos = tDieselKilos,
                    TotalDieselOrders = groupsList.Sum(g => g.DieselOrderCount),
                    TotalDieselLiters = Math.Round(groupsList.Sum(g => g.DieselLiters), 2),
                    TotalDieselCost = Math.Round(groupsList.Sum(g => g.DieselCost), 2),

                    TotalLoadsKilos = tLoadsKilos,
                    TotalLoadsCount = groupsList.Sum(g => g.LoadsCount),
                    TotalLoadsWithOdoCount = groupsList.Sum(g => g.LoadsWithOdoCount),
                    TotalLoadsTons = Math.Round(groupsList.Sum(g => g.LoadsTons), 2),
                    TotalLoadsTurnover = Math.Round(groupsList.Sum(g => g.LoadsTurnover), 2),

                    TotalCapturedKilos = tCapturedKilos,
                    DiffVsDiesel = tDiffVsDiesel,
                    DiffVsDieselPct = tDiffVsDieselPct,
                    DiffVsLoads = tDiffVsLoads,
                    DiffVsLoadsPct = tDiffVsLoadsPct,
                    LoadsVsDieselDiff = tLoadsVsDieselDiff,
                    LoadsVsDieselPct = tLoadsVsDieselPct,

                    IsLessThanDiesel = tCapturedKilos < tDieselKilos,
                    IsLessThanLoads = tCapturedKilos < tLoadsKilos,
                    HasShortfall = tCapturedKilos < tDieselKilos || tCapturedKilos < tLoadsKilos
                };

                // Summary and groups are returned together, with vehicle detail nested inside each
                // group.
                return Ok(new
                {
                    Summary = summary,
                    Groups = groupsList
                });
            }
            catch (Exception ex)
            {
                // Any database or mapping failure returns 500 with the exception message;
                // validation errors were already answered with 400 before the try.
                return StatusCode(500, new { Error = $"Failed to generate Own Fleet Kilos Comparison report: {ex.Message}" });
            }
        }
    }
}
