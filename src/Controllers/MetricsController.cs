/*
 * Serves dashboard figures as JSON over HTTP GET, built from load, fuel, washbay, jobcard and
 * subcontractor ledger tables through Dapper SQL. Every endpoint except subs-balance opens its own
 * connection from the injected factory, turns the optional year and month into a date window with
 * GetDateRanges, runs its queries one after another, and reshapes the dynamic rows into anonymous
 * objects. The subcontractor balance endpoint instead calls EnsureCachePopulated first, which
 * fills a static per-year-and-month dictionary; GetSubsBalance then reads that dictionary under
 * the same lock. That dictionary is shared by every request and every controller instance for the
 * life of the process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Routed under api/metrics; ApiController gives automatic model-state validation, so a query value
/// that cannot bind to int or bool gets a 400 response before any action body runs.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class MetricsController : ControllerBase
{
    /// <summary>
    /// Supplies a new connection per request; each action disposes it with a using declaration when
    /// the action returns.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// Keyed by "year_month", for example "Y_5" for month 5, with no zero padding. Each entry holds
    /// the computed subcontractor rows and the local time they were fetched. Entries are replaced
    /// but never removed, so the map grows by one entry for each distinct month requested.
    /// </summary>
    private static readonly Dictionary<string, (List<SubBalanceItem> Data, DateTime FetchedAt)> _cachedBalancesMap = new();
    /// <summary>
    /// Guards every read and write of the static map; it is never held while the database is
    /// queried.
    /// </summary>
    private static readonly object _cacheLock = new();
    /// <summary>
    /// Cache entries younger than this many minutes are reused unless the caller forces a refresh.
    /// </summary>
    private const int CacheDurationMinutes = 2;

    public MetricsController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Returns the first and last day of the target month plus the start of a 12-month trend
    /// window. The new DateTime call throws ArgumentOutOfRangeException for a month outside 1..12
    /// or an invalid year, so bad query values surface as a server error rather than a 400.
    /// </summary>
    private (DateTime MonthStart, DateTime MonthEnd, DateTime FyStart) GetDateRanges(int? year, int? month)
    {
        var today = DateTime.Today;
        // Year and month default independently, so passing only a month uses the current year.
        int targetYear = year ?? today.Year;
        int targetMonth = month ?? today.Month;

        DateTime monthStart = new DateTime(targetYear, targetMonth, 1);
        // Adding a month and stepping back one day gives the last calendar day at midnight. For
        // month 2 this yields day 28 or 29, depending on the leap year.
        DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);

        DateTime fyStart;
        // Both values must be present for the trailing window; if either is missing, the branch
        // below uses today's date, even when the other value was supplied.
        if (year.HasValue && month.HasValue)
        {
            // Trailing 12 months ending with the selected month
            fyStart = monthStart.AddMonths(-11);
        }
        else
        {
            // The window starts on day 1 of month 3. In month 1 or 2 it starts in the previous
            // year; otherwise it starts in the current year. For example, today in month 2 of year
            // Y gives month 3 of Y-1.
            int fyStartYear = today.Month >= 3 ? today.Year : today.Year - 1;
            fyStart = new DateTime(fyStartYear, 3, 1);
        }

        return (monthStart, monthEnd, fyStart);
    }

    /// <summary>
    /// Returns one object combining logistics totals, fuel, washbay and maintenance splits, the
    /// active fleet count and per-fleet-type load status, all limited to the selected month.
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary([FromQuery] int? year, [FromQuery] int? month)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // Only monthStart and monthEnd are used here; fyStart is discarded.
        var (monthStart, monthEnd, fyStart) = GetDateRanges(year, month);
        // The seven queries share this parameter object and run sequentially on the one
        // connection.
        var parameters = new { MonthStart = monthStart, MonthEnd = monthEnd };

        // 1. Total Logistics Revenue & Classification (Constrained by Logistics Date Range)
        var logisticsSql = @"
            SELECT 
                COALESCE(SUM(l.CINVSUBT), 0) AS TotalRevenue,
                COALESCE(SUM(CASE WHEN l.SUBCODE = '999999' THEN l.CINVSUBT ELSE 0 END), 0) AS OwnRevenue,
                COALESCE(SUM(CASE WHEN l.SUBCODE != '999999' OR l.SUBCODE IS NULL THEN l.CINVSUBT ELSE 0 END), 0) AS SubRevenue,
                COALESCE(SUM(CASE WHEN l.SUBCODE != '999999' OR l.SUBCODE IS NULL THEN l.SINVSUBT ELSE 0 END), 0) AS SubCost,
                COUNT(l.LOADCONNO) AS TotalLoads
            FROM loadcons l
            WHERE l.CANCEL != 'Y'
              AND (COALESCE(l.LOADED, 'N') = 'Y' OR COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
              AND l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE <= @MonthEnd";
        // Only loads flagged loaded, offloaded or client-invoiced count. A NULL SUBCODE is grouped
        // with the sub side. Aggregates without GROUP BY always return exactly one row, so
        // QueryFirstAsync never finds an empty result, and COALESCE turns sums over no rows into
        // 0.
        dynamic logistics = await connection.QueryFirstAsync<dynamic>(logisticsSql, parameters);

        // 2. Logistics Status Breakdown for Own Fleet (999999) - using LOADEDDATE
        var ownFleetLoadsSql = @"
            SELECT 
                COALESCE(SUM(l.CINVSUBT), 0) AS TotalRevenue,
                COALESCE(SUM(CASE WHEN l.CINVOICED = 'Y' THEN l.CINVSUBT ELSE 0 END), 0) AS Invoiced,
                COALESCE(SUM(CASE WHEN l.RECEIVED = 'Y' AND l.CINVOICED != 'Y' THEN l.CINVSUBT ELSE 0 END), 0) AS ReceivedNotInvoiced,
                COALESCE(SUM(CASE WHEN COALESCE(l.RECEIVED, 'N') != 'Y' AND COALESCE(l.CINVOICED, 'N') != 'Y' AND COALESCE(l.FILESCANNED, 'N') != 'Y' THEN l.CINVSUBT ELSE 0 END), 0) AS NotReceived
            FROM loadcons l
            WHERE l.CANCEL != 'Y'
              AND l.SUBCODE = '999999'
              AND (COALESCE(l.LOADED, 'N') = 'Y' OR COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
              AND l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE <= @MonthEnd";
        // Invoiced, received-not-invoiced and not-received are exclusive buckets. A load that is
        // not invoiced and not received but has FILESCANNED set falls in none of them, so the
        // three parts can sum to less than TotalRevenue.
        dynamic ownFleetLoads = await connection.QueryFirstAsync<dynamic>(ownFleetLoadsSql, parameters);

        // 3. Logistics Status Breakdown for Sub Fleets (Not 999999) - using LOADEDDATE
        var subFleetLoadsSql = @"
            SELECT 
                COALESCE(SUM(l.CINVSUBT), 0) AS TotalRevenue,
                COALESCE(SUM(CASE WHEN l.CINVOICED = 'Y' THEN l.CINVSUBT ELSE 0 END), 0) AS Invoiced,
                COALESCE(SUM(CASE WHEN l.RECEIVED = 'Y' AND l.CINVOICED != 'Y' THEN l.CINVSUBT ELSE 0 END), 0) AS ReceivedNotInvoiced,
                COALESCE(SUM(CASE WHEN COALESCE(l.RECEIVED, 'N') != 'Y' AND COALESCE(l.CINVOICED, 'N') != 'Y' AND COALESCE(l.FILESCANNED, 'N') != 'Y' THEN l.CINVSUBT ELSE 0 END), 0) AS NotReceived
            FROM loadcons l
            WHERE l.CANCEL != 'Y'
              AND (l.SUBCODE != '999999' OR l.SUBCODE IS NULL)
              AND (COALESCE(l.LOADED, 'N') = 'Y' OR COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
              AND l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE <= @MonthEnd";
        // Same buckets as the own-fleet query, with the SUBCODE test inverted so that NULL counts
        // here.
        dynamic subFleetLoads = await connection.QueryFirstAsync<dynamic>(subFleetLoadsSql, parameters);

        // 4. Fuel
        var fuelSql = @"
            SELECT 
                COALESCE(SUM(CASE WHEN d.SUBCODE = '999999' OR d.SUBCODE = '' OR d.SUBCODE IS NULL THEN 
                    (CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END) 
                ELSE 0 END), 0) AS OwnFuelCost,
                
                COALESCE(SUM(CASE WHEN d.SUBCODE != '999999' AND d.SUBCODE != '' AND d.SUBCODE IS NOT NULL THEN 
                    (CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS * d.INVOICECOSTPRICE ELSE d.ORDERLITER * d.ORDERCOSTPRICE END) 
                ELSE 0 END), 0) AS SubFuelCost,
                
                COALESCE(SUM(CASE WHEN d.SUBCODE != '999999' AND d.SUBCODE != '' AND d.SUBCODE IS NOT NULL THEN 
                    (CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END) 
                ELSE 0 END), 0) AS SubFuelIncome
            FROM dieseltrans d
            WHERE d.CANCELORDER != 'Y'
              AND d.ORDERDATE >= @MonthStart AND d.ORDERDATE <= @MonthEnd";
        // Unlike loads, empty and NULL SUBCODE are counted with the own fleet. Sub cost is liters
        // times cost price, while own cost and sub income use the amount columns. Invoiced rows
        // use invoice values and all other rows use order values.
        dynamic fuel = await connection.QueryFirstAsync<dynamic>(fuelSql, parameters);

        // 5. Washbay
        var washbaySql = @"
            SELECT 
                COALESCE(SUM(CASE WHEN w.SUBCODE = '999999' OR w.SUBCODE = '' OR w.SUBCODE IS NULL THEN w.AMOUNT ELSE 0 END), 0) AS OwnWashCost,
                
                COALESCE(SUM(CASE WHEN w.SUBCODE != '999999' AND w.SUBCODE != '' AND w.SUBCODE IS NOT NULL THEN 
                    (CASE WHEN w.SINVOICED = 'Y' THEN w.SINVEXCL ELSE w.ORDERCOSTPRICE END) 
                ELSE 0 END), 0) AS SubWashCost,
                
                COALESCE(SUM(CASE WHEN w.SUBCODE != '999999' AND w.SUBCODE != '' AND w.SUBCODE IS NOT NULL THEN 
                    (CASE WHEN w.CINVOICED = 'Y' THEN w.CINVEXCL ELSE w.AMOUNT END) 
                ELSE 0 END), 0) AS SubWashIncome
            FROM washbaytrans w
            WHERE w.CANCELORDER != 'Y'
              AND w.ORDERDATE >= @MonthStart AND w.ORDERDATE <= @MonthEnd";
        // Sub cost uses the supplier invoice amount when SINVOICED is 'Y', otherwise the order
        // cost price. Sub income uses the client invoice amount when CINVOICED is 'Y', otherwise
        // AMOUNT.
        dynamic washbay = await connection.QueryFirstAsync<dynamic>(washbaySql, parameters);

        // 6. Maintenance
        var maintenanceSql = @"
            SELECT 
                COALESCE(SUM(CASE WHEN t.CRNUMBER = '999999' OR t.REGISTRATIONO IS NULL THEN j.TOTALCOSTEXCL ELSE 0 END), 0) AS OwnMaintenanceCost
            FROM jobcards j
            LEFT JOIN truckinfo t ON COALESCE(
                NULLIF(j.TRUCKREGNO, ''), 
                (SELECT REGISTRATIONO FROM truckinfo WHERE FLEETNO = j.FLEETNO LIMIT 1)
            ) = t.REGISTRATIONO
            WHERE COALESCE(j.JOBCARDCANCEL, 'N') = 'N'
              AND j.JOBCARDDATE >= @MonthStart AND j.JOBCARDDATE <= @MonthEnd";
        // The jobcard's truck is matched by TRUCKREGNO, or, when that is empty, by the
        // registration of the first truck with the same FLEETNO. A jobcard is own cost when that
        // truck's CRNUMBER is '999999' or when no truck matched, because the LEFT JOIN then leaves
        // REGISTRATIONO NULL.
        dynamic maintenance = await connection.QueryFirstAsync<dynamic>(maintenanceSql, parameters);

        // 7. Active Fleets Count (count distinct fleets with any activity in the selected month)
        var activeFleetsSql = @"
            SELECT COUNT(DISTINCT Fleet) FROM (
                SELECT FLEETNO as Fleet FROM dieseltrans WHERE FLEETNO != '' AND CANCELORDER != 'Y' AND ORDERDATE >= @MonthStart AND ORDERDATE <= @MonthEnd
                UNION
                SELECT FLEETNO as Fleet FROM jobcards WHERE FLEETNO != '' AND COALESCE(JOBCARDCANCEL, 'N') = 'N' AND JOBCARDDATE >= @MonthStart AND JOBCARDDATE <= @MonthEnd
                UNION
                SELECT COALESCE(t.FLEETNO, l.FLEETNO) as Fleet 
                FROM loadcons l
                LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                WHERE (l.FLEETNO != '' OR t.FLEETNO IS NOT NULL) AND l.CANCEL != 'Y' AND l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE <= @MonthEnd
            ) as ActiveFleets";
        // UNION already removes duplicates across fuel, jobcard and load sources, and the outer
        // DISTINCT counts each fleet number once. For loads, the truck's fleet number takes
        // precedence over the load's own. Unlike the revenue query, this one does not require the
        // loaded or invoiced flags.
        int activeFleetsCount = await connection.ExecuteScalarAsync<int>(activeFleetsSql, parameters);

        // Values read from dynamic rows are cast explicitly. The net figures are computed here as
        // income minus cost; for example, SubRevenue 1000 and SubCost 800 give 200.
        return Ok(new
        {
            logistics = new
            {
                totalRevenue = (decimal)logistics.TotalRevenue,
                ownFleetRevenue = (decimal)logistics.OwnRevenue,
                outpostRevenue = (decimal)logistics.SubRevenue,
                outpostCost = (decimal)logistics.SubCost,
                netThirdPartyEarnings = (decimal)logistics.SubRevenue - (decimal)logistics.SubCost,
                totalLoads = (long)logistics.TotalLoads
            },
            fuel = new
            {
                ownFleetCost = (decimal)fuel.OwnFuelCost,
                subFleetCost = (decimal)fuel.SubFuelCost,
                subFleetIncome = (decimal)fuel.SubFuelIncome,
                netThirdPartyFuelEarnings = (decimal)fuel.SubFuelIncome - (decimal)fuel.SubFuelCost
            },
            washbay = new
            {
                ownFleetCost = (decimal)washbay.OwnWashCost,
                subFleetCost = (decimal)washbay.SubWashCost,
                subFleetIncome = (decimal)washbay.SubWashIncome,
                netThirdPartyEarnings = (decimal)washbay.SubWashIncome - (decimal)washbay.SubWashCost
            },
            maintenance = new
            {
                ownFleetCost = (decimal)maintenance.OwnMaintenanceCost
            },
            activeFleetsCount = activeFleetsCount,
            ownFleetLoads = new
            {
                totalRevenue = (decimal)ownFleetLoads.TotalRevenue,
                invoiced = (decimal)ownFleetLoads.Invoiced,
                receivedNotInvoiced = (decimal)ownFleetLoads.ReceivedNotInvoiced,
                notReceived = (decimal)ownFleetLoads.NotReceived
            },
            subFleetLoads = new
            {
                totalRevenue = (decimal)subFleetLoads.TotalRevenue,
                invoiced = (decimal)subFleetLoads.Invoiced,
                receivedNotInvoiced = (decimal)subFleetLoads.ReceivedNotInvoiced,
                notReceived = (decimal)subFleetLoads.NotReceived
            }
        });
    }

    /// <summary>
    /// Returns one point per month that has fuel orders from fyStart through the end of the
    /// selected month. Months without orders are absent rather than zero.
    /// </summary>
    [HttpGet("charts/fuel-trend")]
    public async Task<IActionResult> GetFuelTrend([FromQuery] int? year, [FromQuery] int? month)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var (monthStart, monthEnd, fyStart) = GetDateRanges(year, month);
        // The window runs from fyStart to monthEnd, so with an explicit year and month it covers
        // 12 months.
        var parameters = new { FyStart = fyStart, MonthEnd = monthEnd };

        // DATE_FORMAT produces zero-padded 'YYYY-MM' text, so ordering by that string is
        // chronological. Cancelled orders are excluded, and amounts use order values even for
        // invoiced rows.
        var sql = @"
            SELECT 
                DATE_FORMAT(ORDERDATE, '%Y-%m') as Month, 
                COALESCE(SUM(ORDERAMOUNT), 0) as Amount, 
                COALESCE(SUM(ORDERLITER), 0) as Liters 
            FROM dieseltrans 
            WHERE ORDERDATE IS NOT NULL AND CANCELORDER != 'Y'
              AND ORDERDATE >= @FyStart AND ORDERDATE <= @MonthEnd
            GROUP BY Month 
            ORDER BY Month ASC";

        var data = await connection.QueryAsync<dynamic>(sql, parameters);
        return Ok(data.Select(t => new
        {
            month = (string)t.Month,
            amount = (decimal)t.Amount,
            liters = (decimal)t.Liters
        }));
    }

    /// <summary>
    /// Compares maintenance cost with load revenue and tonnage for the ten fleets with the highest
    /// jobcard cost in the selected month.
    /// </summary>
    [HttpGet("charts/fleet-comparison")]
    public async Task<IActionResult> GetFleetComparison([FromQuery] int? year, [FromQuery] int? month)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var (monthStart, monthEnd, fyStart) = GetDateRanges(year, month);

        // First: Get top 10 fleets by maintenance cost in current month
        var jobsSql = @"
            SELECT 
                FLEETNO as FleetNo, 
                COALESCE(SUM(TOTALCOSTEXCL), 0) as MaintenanceCost 
            FROM jobcards 
            WHERE FLEETNO != '' AND COALESCE(JOBCARDCANCEL, 'N') != 'Y'
              AND JOBCARDDATE >= @MonthStart AND JOBCARDDATE <= @MonthEnd
            GROUP BY FLEETNO 
            ORDER BY MaintenanceCost DESC 
            LIMIT 10";
        // Any JOBCARDCANCEL value other than 'Y', including NULL, counts here.
        var jobsParameters = new { MonthStart = monthStart, MonthEnd = monthEnd };
        var fleetJobs = (await connection.QueryAsync<dynamic>(jobsSql, jobsParameters)).ToList();
        // Fleet numbers from the first query become the IN list of the second, so only these
        // fleets are looked up.
        var fleetNos = fleetJobs.Select(f => (string)f.FleetNo).ToList();

        // Stops early so that the second query never receives an empty IN list.
        if (!fleetNos.Any())
        {
            return Ok(new List<object>());
        }

        // Then: Get revenue and tonnage for these specific fleets ONLY during current month
        var loadsSql = @"
            SELECT 
                t.FLEETNO as FleetNo, 
                COALESCE(SUM(l.CINVTOTAL), 0) as Revenue,
                COALESCE(SUM(l.CINVTONS), 0) as Tonnage
            FROM loadcons l
            INNER JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
            WHERE t.FLEETNO IN @Fleets AND l.CANCEL != 'Y'
              AND l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE <= @MonthEnd
            GROUP BY t.FLEETNO";
        var loadsParameters = new { Fleets = fleetNos, MonthStart = monthStart, MonthEnd = monthEnd };
        // Loads reach a fleet only through truckinfo by registration, so loads whose REGNO matches
        // no truck are left out. GROUP BY gives one row per fleet, so ToDictionary sees no
        // duplicate keys.
        var fleetLoads = (await connection.QueryAsync<dynamic>(loadsSql, loadsParameters)).ToDictionary(l => (string)l.FleetNo, l => l);

        // Keeps the maintenance-cost order from the first query, and each fleet appears even when
        // it had no loads.
        var result = fleetJobs.Select(j =>
        {
            var fleetNo = j.FleetNo;
            decimal rev = 0;
            // Revenue and tonnage stay 0 for a fleet without matching loads in the month.
            decimal ton = 0;
            
            if (fleetLoads.ContainsKey(fleetNo))
            {
                rev = (decimal)fleetLoads[fleetNo].Revenue;
                ton = (decimal)fleetLoads[fleetNo].Tonnage;
            }
            
            return new
            {
                fleetNo = fleetNo,
                maintenanceCost = (decimal)j.MaintenanceCost,
                revenue = rev,
                tonnage = ton
            };
        });

        // The Select is lazy; it is enumerated only when the result is serialised.
        return Ok(result);
    }

    /// <summary>
    /// Counts the month's non-cancelled loads by their furthest status flag, returning a fixed
    /// five-entry series.
    /// </summary>
    [HttpGet("charts/load-status")]
    public async Task<IActionResult> GetLoadStatus([FromQuery] int? year, [FromQuery] int? month)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var (monthStart, monthEnd, fyStart) = GetDateRanges(year, month);

        // The CASE tests are checked in order Completed, Offloaded, Loaded, Allocated, Pending,
        // with each later bucket excluding the earlier flags, so every row lands in exactly one
        // bucket. For example, a load with LOADED and COMPLETED both 'Y' counts only as Completed.
        var sql = @"
            SELECT 
                SUM(CASE WHEN COALESCE(COMPLETED, 'N') = 'Y' THEN 1 ELSE 0 END) as Completed,
                SUM(CASE WHEN COALESCE(OFFLOADED, 'N') = 'Y' AND COALESCE(COMPLETED, 'N') != 'Y' THEN 1 ELSE 0 END) as Offloaded,
                SUM(CASE WHEN COALESCE(LOADED, 'N') = 'Y' AND COALESCE(OFFLOADED, 'N') != 'Y' AND COALESCE(COMPLETED, 'N') != 'Y' THEN 1 ELSE 0 END) as Loaded,
                SUM(CASE WHEN COALESCE(ALLOCATED, 'N') = 'Y' AND COALESCE(LOADED, 'N') != 'Y' AND COALESCE(OFFLOADED, 'N') != 'Y' AND COALESCE(COMPLETED, 'N') != 'Y' THEN 1 ELSE 0 END) as Allocated,
                SUM(CASE WHEN COALESCE(ALLOCATED, 'N') != 'Y' AND COALESCE(LOADED, 'N') != 'Y' AND COALESCE(OFFLOADED, 'N') != 'Y' AND COALESCE(COMPLETED, 'N') != 'Y' THEN 1 ELSE 0 END) as Pending
            FROM loadcons
            WHERE CANCEL != 'Y'
              AND LOADEDDATE >= @MonthStart AND LOADEDDATE <= @MonthEnd";
        var parameters = new { MonthStart = monthStart, MonthEnd = monthEnd };
        var data = await connection.QueryFirstAsync<dynamic>(sql, parameters);

        var series = new List<object>();
        // SUM over no rows yields NULL, which the null-coalescing fallback turns into 0. The
        // series order is fixed regardless of counts.
        series.Add(new { name = "Completed", value = (long)(data?.Completed ?? 0L) });
        series.Add(new { name = "Offloaded", value = (long)(data?.Offloaded ?? 0L) });
        series.Add(new { name = "Loaded", value = (long)(data?.Loaded ?? 0L) });
        series.Add(new { name = "Allocated", value = (long)(data?.Allocated ?? 0L) });
        series.Add(new { name = "Pending", value = (long)(data?.Pending ?? 0L) });

        return Ok(series);
    }

    /// <summary>
    /// Loads and computes every subcontractor's balance for the given month into the shared map,
    /// unless a fresh entry exists and no refresh was requested. Callers read the map afterwards;
    /// this method returns nothing.
    /// </summary>
    private async Task EnsureCachePopulated(bool forceRefresh, int targetYear, int targetMonth)
    {
        string cacheKey = $"{targetYear}_{targetMonth}";
        
        lock (_cacheLock)
        {
            // forceRefresh skips the freshness check entirely, so the query always runs.
            if (!forceRefresh && _cachedBalancesMap.TryGetValue(cacheKey, out var cachedData))
            {
                // Freshness is measured against local time. An entry 2 minutes old or more falls
                // through and is rebuilt.
                if ((DateTime.Now - cachedData.FetchedAt).TotalMinutes < CacheDurationMinutes)
                {
                    return; // Cache is fresh, skip database query
                }
            }
        }
        
        // The query runs outside the lock, so two requests for the same stale key can both run it;
        // the later write replaces the earlier.
        using var connection = _dbConnectionFactory.CreateConnection();

        // Calculate Period code: YYYY * 100 + MM (e.g. 202605)
        int targetPeriod = targetYear * 100 + targetMonth;
        
        // Calculate the last day of the selected month (end of month)
        var nextMonthFirstDay = new DateTime(targetYear, targetMonth, 1).AddMonths(1);
        // Used as an inclusive upper bound only. The not-invoiced sums have no lower date bound,
        // so they accumulate everything up to this day.
        DateTime monthEnd = nextMonthFirstDay.AddDays(-1);
        
        // One row per subgeneralinfo record with SUBTYPES 0 and CRNUMBER not '999999'. The LEFT
        // JOINs keep subcontractors without activity, and COALESCE gives them zeros. The CROSS
        // JOIN takes a single companyinfo row; if that table is empty, the whole query returns no
        // rows. Ledger amounts come from audittrans up to the period code, split by SYSTEMTYPE and
        // TRANTYPE and by whether REMITTANCENO is positive. The three payment columns are constant
        // 0.00.
        var balanceSql = @"
            SELECT 
                s.CRNUMBER AS CrNumber,
                s.CRNAME AS CrName,
                COALESCE(s.UPFRONTCL, 0) AS UpfrontCl,
                COALESCE(s.DCLPERC, 0) AS DieselPerc,
                COALESCE(c.CompanyDieselPerc, 0) AS CompanyDieselPerc,
                COALESCE(a.LoadsInvoiced, 0) AS LoadsInvoiced,
                COALESCE(a.LoadsAllocated, 0) AS LoadsAllocated,
                COALESCE(l.LoadsNotInvoiced, 0) AS LoadsNotInvoiced,
                COALESCE(a.DieselInvoiced, 0) AS DieselInvoiced,
                COALESCE(a.DieselAllocated, 0) AS DieselAllocated,
                COALESCE(d.DieselNotInvoiced, 0) AS DieselNotInvoiced,
                COALESCE(a.WashbayInvoiced, 0) AS WashbayInvoiced,
                COALESCE(a.WashbayAllocated, 0) AS WashbayAllocated,
                COALESCE(w.WashbayNotInvoiced, 0) AS WashbayNotInvoiced,
                0.00 AS LoadPayments,
                0.00 AS DieselPayments,
                0.00 AS WashbayPayments
            FROM subgeneralinfo s
            CROSS JOIN (SELECT COALESCE(DCLPERC, 0) AS CompanyDieselPerc FROM companyinfo LIMIT 1) c
            LEFT JOIN (
                SELECT 
                    SUBCODE,
                    SUM(CASE WHEN COALESCE(SINVOICED, 'N') != 'Y' THEN SINVTOTAL ELSE 0 END) as LoadsNotInvoiced
                FROM loadcons
                WHERE CANCEL != 'Y'
                  AND SUBCODE IN (SELECT CRNUMBER FROM subgeneralinfo WHERE SUBTYPES = 0 AND CRNUMBER != '999999')
                  AND LOADEDDATE <= @MonthEnd
                GROUP BY SUBCODE
            ) l ON l.SUBCODE = s.CRNUMBER
            LEFT JOIN (
                SELECT 
                    SUBCODE,
                    SUM(CASE WHEN COALESCE(INVOICED, 'N') != 'Y' THEN ORDERAMOUNT ELSE 0 END) as DieselNotInvoiced
                FROM dieseltrans
                WHERE CANCELORDER != 'Y'
                  AND SUBCODE IN (SELECT CRNUMBER FROM subgeneralinfo WHERE SUBTYPES = 0 AND CRNUMBER != '999999')
                  AND ORDERDATE <= @MonthEnd
                GROUP BY SUBCODE
            ) d ON d.SUBCODE = s.CRNUMBER
            LEFT JOIN (
                SELECT 
                    SUBCODE,
                    SUM(CASE WHEN COALESCE(CINVOICED, 'N') != 'Y' THEN AMOUNT ELSE 0 END) as WashbayNotInvoiced
                FROM washbaytrans
                WHERE CANCELORDER != 'Y'
                  AND SUBCODE IN (SELECT CRNUMBER FROM subgeneralinfo WHERE SUBTYPES = 0 AND CRNUMBER != '999999')
                  AND ORDERDATE <= @MonthEnd
                GROUP BY SUBCODE
            ) w ON w.SUBCODE = s.CRNUMBER
            LEFT JOIN (
                SELECT 
                    ACCOUNT,
                    SUM(CASE WHEN SYSTEMTYPE = 1 AND TRANTYPE = 'CI' AND COALESCE(REMITTANCENO, 0) <= 0 THEN BALANCEDUE ELSE 0 END) as LoadsInvoiced,
                    SUM(CASE WHEN SYSTEMTYPE = 1 AND TRANTYPE = 'CI' AND COALESCE(REMITTANCENO, 0) > 0 THEN BALANCEDUE ELSE 0 END) as LoadsAllocated,
                    SUM(CASE WHEN SYSTEMTYPE = 2 AND TRANTYPE = 'DI' AND COALESCE(REMITTANCENO, 0) <= 0 THEN BALANCEDUE ELSE 0 END) as DieselInvoiced,
                    SUM(CASE WHEN SYSTEMTYPE = 2 AND TRANTYPE = 'DI' AND COALESCE(REMITTANCENO, 0) > 0 THEN BALANCEDUE ELSE 0 END) as DieselAllocated,
                    SUM(CASE WHEN SYSTEMTYPE = 7 AND TRANTYPE = 'DI' AND COALESCE(REMITTANCENO, 0) <= 0 THEN BALANCEDUE ELSE 0 END) as WashbayInvoiced,
                    SUM(CASE WHEN SYSTEMTYPE = 7 AND TRANTYPE = 'DI' AND COALESCE(REMITTANCENO, 0) > 0 THEN BALANCEDUE ELSE 0 END) as WashbayAllocated
                FROM audittrans
                WHERE ACCOUNT IN (SELECT CRNUMBER FROM subgeneralinfo WHERE SUBTYPES = 0 AND CRNUMBER != '999999')
                  AND TRANPERIOD <= @Period
                GROUP BY ACCOUNT
            ) a ON a.ACCOUNT = s.CRNUMBER
            WHERE s.CRNUMBER != '999999'
              AND s.SUBTYPES = 0";

        var rawList = await connection.QueryAsync<dynamic>(balanceSql, new { Period = targetPeriod, MonthEnd = monthEnd });
        // Materialised once so that the projection below walks a list.
        var list = rawList.ToList();

        var parsedList = list.Select(r => 
        {
            decimal loadsInvoiced = (decimal)r.LoadsInvoiced;
            decimal loadsAllocated = (decimal)r.LoadsAllocated;
            decimal loadsNotInvoiced = (decimal)r.LoadsNotInvoiced;
            decimal dieselInv = (decimal)r.DieselInvoiced;
            decimal dieselAlloc = (decimal)r.DieselAllocated;
            decimal dieselNotInv = (decimal)r.DieselNotInvoiced;
            decimal wbInv = (decimal)r.WashbayInvoiced;
            decimal wbAlloc = (decimal)r.WashbayAllocated;
            decimal wbNotInv = (decimal)r.WashbayNotInvoiced;
            decimal loadPays = (decimal)r.LoadPayments;
            decimal dieselPays = (decimal)r.DieselPayments;
            decimal wbPays = (decimal)r.WashbayPayments;

            // Allocated payments and balances
            decimal lAlloc = loadsAllocated - dieselAlloc - wbAlloc;
            // Each stream is invoiced minus payments, with diesel and washbay subtracted from
            // loads. For example, loads 1000, diesel 300, washbay 50 and zero payments give 650.
            decimal balanceDue = (loadsInvoiced - loadPays) - (dieselInv - dieselPays) - (wbInv - wbPays);
            // Adds the not-invoiced amounts to each stream. Continuing the example with loads not
            // invoiced 200 and diesel not invoiced 100 gives 1200 - 400 - 50 = 750.
            decimal totalProjected = (loadsInvoiced + loadsNotInvoiced - loadPays) - (dieselInv + dieselNotInv - dieselPays) - (wbInv + wbNotInv - wbPays);

            // Diesel available credit
            decimal dieselPerc = (decimal)r.DieselPerc;
            decimal companyDieselPerc = (decimal)r.CompanyDieselPerc;
            decimal upfrontCl = (decimal)r.UpfrontCl;

            // A subcontractor percentage of 0 falls back to the company percentage; any non-zero
            // value, including a negative one, is used as is.
            decimal effectivePerc = dieselPerc != 0 ? dieselPerc : companyDieselPerc;
            decimal totalAssessedIncome = loadsInvoiced + loadsAllocated + loadsNotInvoiced;
            decimal totalPaidAndAllocated = dieselInv + dieselAlloc + dieselNotInv;
            // With invoiced 1000, allocated 0 and not-invoiced 200 loads, 40 percent and upfront
            // 100, the credit is 480 + 100 minus diesel 300 + 0 + 100, which gives 180. The result
            // can be negative.
            decimal availableDieselCredit = (totalAssessedIncome * (effectivePerc / 100.0m)) + upfrontCl - totalPaidAndAllocated;

            // DieselPerc stores the effective percentage, not the subcontractor's raw value.
            return new SubBalanceItem
            {
                CrNumber = (string)r.CrNumber,
                CrName = (string)r.CrName,
                LoadsInvoiced = loadsInvoiced,
                LoadsAllocated = loadsAllocated,
                LoadsNotInvoiced = loadsNotInvoiced,
                DieselInvoiced = dieselInv,
                DieselAllocated = dieselAlloc,
                DieselNotInvoiced = dieselNotInv,
                WashbayInvoiced = wbInv,
                WashbayAllocated = wbAlloc,
                WashbayNotInvoiced = wbNotInv,
                LoadPayments = loadPays,
                DieselPayments = dieselPays,
                WashbayPayments = wbPays,
                AllocatedPayment = lAlloc,
                BalanceDue = balanceDue,
                TotalProjected = totalProjected,
                UpfrontCl = upfrontCl,
                DieselPerc = effectivePerc,
                AvailableDieselCredit = availableDieselCredit
            };
        }).ToList();

        // Store in thread-safe cache
        lock (_cacheLock)
        {
            // Overwrites any older entry for the key and stamps it with the current local time.
            _cachedBalancesMap[cacheKey] = (parsedList, DateTime.Now);
        }
    }

    /// <summary>
    /// Returns one page of cached subcontractor balances with totals over the whole filtered set.
    /// The refresh flag forces the database query.
    /// </summary>
    [HttpGet("subs-balance")]
    public async Task<IActionResult> GetSubsBalance([FromQuery] int? year, [FromQuery] int? month, [FromQuery] string search = "", [FromQuery] int page = 1, [FromQuery] int pageSize = 50, [FromQuery] bool refresh = false)
    {
        int targetYear = year ?? DateTime.Today.Year;
        // Defaulting here, rather than in GetDateRanges, matches the cache key built inside
        // EnsureCachePopulated.
        int targetMonth = month ?? DateTime.Today.Month;

        await EnsureCachePopulated(refresh, targetYear, targetMonth);

        // Must be built the same way as the key in EnsureCachePopulated, or the lookup misses and
        // an empty list is used.
        string cacheKey = $"{targetYear}_{targetMonth}";
        List<SubBalanceItem> cached;
        lock (_cacheLock)
        {
            // The list stored in the map is read directly; the filters below only read it and
            // never modify it.
            cached = _cachedBalancesMap.TryGetValue(cacheKey, out var cacheData) ? cacheData.Data : new List<SubBalanceItem>();
        }

        // Hide subcontractors with 0.00 balance and 0.00 projected balance
        var query = cached.Where(x => Math.Round(x.BalanceDue, 2) != 0.00m || Math.Round(x.TotalProjected, 2) != 0.00m);

        // The search uses case-insensitive substring matching on name or number, through
        // culture-sensitive ToLower; blank or whitespace-only input applies no filter.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var lowerSearch = search.ToLower();
            query = query.Where(x => 
                (x.CrName != null && x.CrName.ToLower().Contains(lowerSearch)) || 
                (x.CrNumber != null && x.CrNumber.ToLower().Contains(lowerSearch)));
        }

        // Sorts by name alone, so subcontractors with equal names keep their cached order, because
        // OrderBy is a stable sort.
        query = query.OrderBy(x => x.CrName);

        var filteredList = query.ToList();
        int totalCount = filteredList.Count;

        // Totals cover every filtered row, not only the returned page.
        decimal totalBalance = filteredList.Sum(x => x.BalanceDue);
        decimal totalProjected = filteredList.Sum(x => x.TotalProjected);

        // Skip treats a negative count as zero, so page 0 or below returns the first page; a
        // pageSize of 0 or less returns no items while the totals are still filled.
        var paginatedItems = filteredList
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new
            {
                x.CrNumber,
                x.CrName,
                x.LoadsInvoiced,
                x.LoadsAllocated,
                x.LoadsNotInvoiced,
                x.DieselInvoiced,
                x.DieselAllocated,
                x.DieselNotInvoiced,
                x.WashbayInvoiced,
                x.WashbayAllocated,
                x.WashbayNotInvoiced,
                x.LoadPayments,
                x.DieselPayments,
                x.WashbayPayments,
                x.AllocatedPayment,
                x.BalanceDue,
                x.TotalProjected,
                x.UpfrontCl,
                x.DieselPerc,
                x.AvailableDieselCredit
            })
            .ToList();

        // Computed over the filtered list, like the other totals.
        decimal totalAllocated = filteredList.Sum(x => x.AllocatedPayment);

        return Ok(new
        {
            items = paginatedItems,
            totalCount = totalCount,
            totalBalance = totalBalance,
            totalProjected = totalProjected,
            totalAllocated = totalAllocated,
            page = page,
            pageSize = pageSize
        });
    }

    /// <summary>
    /// Lists individual loads behind one cell of the summary's fleet and status breakdown, using
    /// the same base filters as those queries.
    /// </summary>
    [HttpGet("drilldown")]
    public async Task<IActionResult> GetDrilldown([FromQuery] int? year, [FromQuery] int? month, [FromQuery] string fleetType, [FromQuery] string statusType)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var (monthStart, monthEnd, fyStart) = GetDateRanges(year, month);

        var parameters = new DynamicParameters();
        parameters.Add("MonthStart", monthStart);
        parameters.Add("MonthEnd", monthEnd);

        string fleetFilter = "";
        // Matching is case-insensitive after trimming; a null value becomes empty and falls to the
        // error branch.
        string ft = (fleetType ?? "").ToLower().Trim();
        if (ft == "own")
        {
            fleetFilter = "AND l.SUBCODE = '999999'";
        }
        else if (ft == "sub" || ft == "subcontractor")
        {
            fleetFilter = "AND (l.SUBCODE != '999999' OR l.SUBCODE IS NULL)";
        }
        else
        {
            // Only own, sub or subcontractor are accepted; anything else returns 400 before a
            // query runs.
            return BadRequest("Invalid fleetType");
        }

        string statusFilter = "";
        string st = (statusType ?? "").ToLower().Trim();
        // Each accepted spelling maps to the same condition as the matching bucket in GetSummary.
        if (st == "invoiced")
        {
            statusFilter = "AND l.CINVOICED = 'Y'";
        }
        else if (st == "received not inv" || st == "receivednotinvoiced")
        {
            statusFilter = "AND l.RECEIVED = 'Y' AND l.CINVOICED != 'Y'";
        }
        else if (st == "not received" || st == "notreceived")
        {
            statusFilter = "AND COALESCE(l.RECEIVED, 'N') != 'Y' AND COALESCE(l.CINVOICED, 'N') != 'Y' AND COALESCE(l.FILESCANNED, 'N') != 'Y'";
        }
        else
        {
            // An unknown or missing status is not an error; it returns every load for the fleet
            // type.
            statusFilter = ""; // All loads
        }

        // The interpolated filters are only the fixed literals chosen above, and the dates travel
        // as parameters. LOADEDDATE is aliased OrderDate, and the results sort newest first, with
        // load number as the tie-break.
        var sql = $@"
            SELECT 
                l.LOADCONNO AS LoadconNo,
                l.LOADEDDATE AS OrderDate,
                c.DEB_NAME AS ClientName,
                s.CRNAME AS SubcontractorName,
                con.CONTRACTNAME AS ContractName,
                COALESCE(l.CINVSUBT, 0) AS ClientExclValue
            FROM loadcons l
            LEFT JOIN contracts con ON l.CONTRACTNO = con.CONTRACTNO
            LEFT JOIN clients c ON con.DEBCODE = c.DEB_CODE
            LEFT JOIN subgeneralinfo s ON l.SUBCODE = s.CRNUMBER
            WHERE l.CANCEL != 'Y'
              AND (COALESCE(l.LOADED, 'N') = 'Y' OR COALESCE(l.OFFLOADED, 'N') = 'Y' OR COALESCE(l.CINVOICED, 'N') = 'Y')
              AND l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE <= @MonthEnd
              {fleetFilter}
              {statusFilter}
            ORDER BY l.LOADEDDATE DESC, l.LOADCONNO DESC";

        // Dapper maps each column to the DrilldownLoadDto member whose name matches its alias.
        var result = await connection.QueryAsync<DrilldownLoadDto>(sql, parameters);
        return Ok(result);
    }
}
