/*
 * Returns the planner's truck list for one month, with month-to-date load totals attached to each
 * truck. It resolves a month window, then builds one of several SQL filters over truckinfo
 * depending on whether a search term or vehicle group was given. The truck rows then drive two
 * aggregate queries over loadcons: registration numbers feed the first and fleet numbers the
 * second. The two sets of totals are merged per truck in memory before the final sort. All queries
 * share one connection from the factory, which is disposed when the method returns.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Settings;
using Microsoft.Extensions.Options;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        /// <summary>
        /// The month is expected in year-month form, because "-01" is appended before parsing. The
        /// result is an empty list when no truck passes the filter.
        /// </summary>
        [HttpGet("planner/trucks")]
        public async Task<IActionResult> GetPlannerTrucks([FromQuery] string? month = null, [FromQuery] bool ownFleetOnly = false, [FromQuery] string? vehGroup = null, [FromQuery] string? search = null)
        {
            DateTime monthStart;
            // A missing or unparseable month, including one that fails under the current culture's
            // date rules, falls back to the first day of the current month, so the endpoint never
            // rejects a bad month value.
            if (string.IsNullOrEmpty(month) || !DateTime.TryParse(month + "-01", out monthStart))
            {
                monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            }
            // This is an exclusive upper bound: every query compares LOADEDDATE < @MonthEnd, so
            // loads on any time of the month's last day still count.
            var monthEnd = monthStart.AddMonths(1);
            // Limits carry-over loads to those loaded at most 30 days before the month. A load
            // that started before the month counts only if it was loaded within that window and
            // was offloaded on or after the month start, or has no offload date at all.
            var lookbackDate = monthStart.AddDays(-30);

            using var connection = _dbConnectionFactory.CreateConnection();
            
            // A blank or whitespace-only search yields null here, which switches off search mode
            // entirely.
            string? searchPattern = !string.IsNullOrWhiteSpace(search) ? $"%{search.Trim()}%" : null;
            // Strip spaces, dashes, and underscores to create a perfectly normalized clean token
            string? cleanSearch = !string.IsNullOrWhiteSpace(search) ? search.Trim().Replace(" ", "").Replace("-", "").Replace("_", "") : null;
            // For example, a search of " AB-12 " gives cleanSearch "AB12" and pattern "%AB12%".
            // The SQL strips the same three characters from FLEETNO and REGISTRATIONO, so a stored
            // "AB 12" or "A-B12" still matches.
            string? cleanSearchPattern = !string.IsNullOrWhiteSpace(cleanSearch) ? $"%{cleanSearch}%" : null;

            bool isGlobalSearch = !string.IsNullOrWhiteSpace(searchPattern);
            string trucksQuery;

            // In both query variants, TrailerA prefers a trucktrailers row at position 1 over
            // position 0 (ORDER BY DESC), then falls back to truckinfo.TRAILERA, then to ''. Any
            // registration also listed in trailerainfo is excluded, compared case- and
            // whitespace-insensitively.
            if (isGlobalSearch)
            {
                // When searching, bypass the SUSPENDED filter and the group rules to find any truck.
                trucksQuery = @"
                    SELECT 
                        t.FLEETNO as FleetNo, 
                        t.REGISTRATIONO as RegistrationNo, 
                        t.pbs as Pbs, 
                        COALESCE((SELECT tt1.TRAILERREGNO FROM trucktrailers tt1 WHERE tt1.TRUCKREGNO = t.REGISTRATIONO AND (tt1.TRAILERPOS = 1 OR tt1.TRAILERPOS = 0) ORDER BY tt1.TRAILERPOS DESC LIMIT 1), t.TRAILERA, '') as TrailerA, 
                        COALESCE((SELECT tt2.TRAILERREGNO FROM trucktrailers tt2 WHERE tt2.TRUCKREGNO = t.REGISTRATIONO AND tt2.TRAILERPOS = 2 LIMIT 1), t.TRAILERB, '') as TrailerB,
                        t.VEHGROUP as VehGroup,
                        t.CRNUMBER as CrNumber,
                        t.COFDATE as CofDate,
                        COALESCE(t.SUSPENDED, 'N') as Suspended,
                        t.SUSPENDEDDATE as SuspendedDate
                    FROM truckinfo t
                    WHERE t.FLEETNO != '' AND t.FLEETNO IS NOT NULL AND UPPER(TRIM(t.REGISTRATIONO)) NOT IN (SELECT UPPER(TRIM(REGISTRATIONNO)) FROM trailerainfo WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != '')
                      AND (
                        t.FLEETNO LIKE @SearchPattern 
                        OR t.REGISTRATIONO LIKE @SearchPattern
                        OR REPLACE(REPLACE(REPLACE(t.FLEETNO, ' ', ''), '-', ''), '_', '') LIKE @CleanSearchPattern
                        OR REPLACE(REPLACE(REPLACE(t.REGISTRATIONO, ' ', ''), '-', ''), '_', '') LIKE @CleanSearchPattern
                      )";
                // Restricts results to trucks whose CRNUMBER is exactly '999999'. The same literal
                // separates the two kinds of truck in every filter below.
                if (ownFleetOnly)
                {
                    trucksQuery += " AND t.CRNUMBER = '999999'";
                }
                // ALL_OPS and UNASSIGNED_SUBS act as sentinel values that skip the group filter.
                // Any other group in search mode is a plain equality match, without the
                // description and load-history rules used in list mode.
                if (!string.IsNullOrWhiteSpace(vehGroup) && vehGroup != "ALL_OPS" && vehGroup != "UNASSIGNED_SUBS")
                {
                    trucksQuery += " AND t.VEHGROUP = @VehGroup";
                }
            }
            else
            {
                // List mode drops suspended trucks, treating a null flag as 'N'. It left-joins
                // vehgroups so group descriptions can be tested; a truck whose group code has no
                // vehgroups row gets a null description.
                trucksQuery = @"
                    SELECT 
                        t.FLEETNO as FleetNo, 
                        t.REGISTRATIONO as RegistrationNo, 
                        t.pbs as Pbs, 
                        COALESCE((SELECT tt1.TRAILERREGNO FROM trucktrailers tt1 WHERE tt1.TRUCKREGNO = t.REGISTRATIONO AND (tt1.TRAILERPOS = 1 OR tt1.TRAILERPOS = 0) ORDER BY tt1.TRAILERPOS DESC LIMIT 1), t.TRAILERA, '') as TrailerA, 
                        COALESCE((SELECT tt2.TRAILERREGNO FROM trucktrailers tt2 WHERE tt2.TRUCKREGNO = t.REGISTRATIONO AND tt2.TRAILERPOS = 2 LIMIT 1), t.TRAILERB, '') as TrailerB,
                        t.VEHGROUP as VehGroup,
                        t.CRNUMBER as CrNumber,
                        t.COFDATE as CofDate,
                        COALESCE(t.SUSPENDED, 'N') as Suspended,
                        t.SUSPENDEDDATE as SuspendedDate
                    FROM truckinfo t
                    LEFT JOIN vehgroups vg ON t.VEHGROUP = vg.CODE
                    WHERE COALESCE(t.SUSPENDED, 'N') != 'Y'
                      AND t.FLEETNO != '' AND t.FLEETNO IS NOT NULL AND UPPER(TRIM(t.REGISTRATIONO)) NOT IN (SELECT UPPER(TRIM(REGISTRATIONNO)) FROM trailerainfo WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != '')";
                if (ownFleetOnly)
                {
                    trucksQuery += " AND t.CRNUMBER = '999999'";
                }

                // For a specific group, a truck is listed if any of these holds. It is assigned to
                // the group and the group has a non-blank description other than 'unassigned'. Or
                // it is not a '999999' truck and either has no group (null or 0) or has in-window
                // loads for this group or for no group. Or it has in-window loads for this group.
                // Loads are matched by REGNO, or by FLEETNO only when the load's REGNO is blank.
                if (!string.IsNullOrWhiteSpace(vehGroup) && vehGroup != "ALL_OPS" && vehGroup != "UNASSIGNED_SUBS")
                {
                    trucksQuery += @" AND (
                        (t.VEHGROUP = @VehGroup AND vg.DESCRIPTION IS NOT NULL AND TRIM(vg.DESCRIPTION) != '' AND LOWER(TRIM(vg.DESCRIPTION)) != 'unassigned')
                        OR (
                            t.CRNUMBER != '999999' AND (
                                COALESCE(t.VEHGROUP, 0) = 0
                                OR t.REGISTRATIONO IN (
                                    SELECT DISTINCT REGNO FROM loadcons 
                                    WHERE ((LOADEDDATE >= @MonthStart AND LOADEDDATE < @MonthEnd)
                                           OR (LOADEDDATE < @MonthStart AND COALESCE(OFFLOADEDDATE, @MonthStart) >= @MonthStart AND LOADEDDATE >= @LookbackDate))
                                      AND CANCEL != 'Y' AND (VEHGROUP = @VehGroup OR COALESCE(VEHGROUP, 0) = 0) AND REGNO != '' AND REGNO IS NOT NULL
                                )
                                OR t.FLEETNO IN (
                                    SELECT DISTINCT FLEETNO FROM loadcons 
                                    WHERE ((LOADEDDATE >= @MonthStart AND LOADEDDATE < @MonthEnd)
                                           OR (LOADEDDATE < @MonthStart AND COALESCE(OFFLOADEDDATE, @MonthStart) >= @MonthStart AND LOADEDDATE >= @LookbackDate))
                                      AND CANCEL != 'Y' AND (VEHGROUP = @VehGroup OR COALESCE(VEHGROUP, 0) = 0) AND (REGNO = '' OR REGNO IS NULL) AND FLEETNO != '' AND FLEETNO IS NOT NULL
                                )
                            )
                        )
                        OR t.REGISTRATIONO IN (
                            SELECT DISTINCT REGNO FROM loadcons 
                            WHERE ((LOADEDDATE >= @MonthStart AND LOADEDDATE < @MonthEnd)
                                   OR (LOADEDDATE < @MonthStart AND COALESCE(OFFLOADEDDATE, @MonthStart) >= @MonthStart AND LOADEDDATE >= @LookbackDate))
                              AND CANCEL != 'Y' AND VEHGROUP = @VehGroup AND REGNO != '' AND REGNO IS NOT NULL
                        )
                        OR (
                            t.FLEETNO IN (
                                SELECT DISTINCT FLEETNO FROM loadcons 
                                WHERE ((LOADEDDATE >= @MonthStart AND LOADEDDATE < @MonthEnd)
                                       OR (LOADEDDATE < @MonthStart AND COALESCE(OFFLOADEDDATE, @MonthStart) >= @MonthStart AND LOADEDDATE >= @LookbackDate))
                                  AND CANCEL != 'Y' AND VEHGROUP = @VehGroup AND (REGNO = '' OR REGNO IS NULL) AND FLEETNO != '' AND FLEETNO IS NOT NULL
                            )
                        )
                    )";
                }
                else if (vehGroup == "UNASSIGNED_SUBS")
                {
                    // Lists every truck that is not '999999', plus any '999999' truck with no
                    // group, with a group missing from vehgroups, or with a group described as
                    // 'unassigned'.
                    trucksQuery += @" AND (
                        (t.CRNUMBER != '999999')
                        OR COALESCE(t.VEHGROUP, 0) = 0
                        OR vg.DESCRIPTION IS NULL
                        OR LOWER(TRIM(vg.DESCRIPTION)) = 'unassigned'
                    )";
                }
                else
                {
                    // With no group or ALL_OPS, a '999999' truck appears only if it has a properly
                    // described group, has in-window loads, or is flagged as allocated. Every
                    // other truck is always included.
                    trucksQuery += @" AND (
                        (t.CRNUMBER = '999999' AND t.VEHGROUP IS NOT NULL AND t.VEHGROUP > 0 AND vg.DESCRIPTION IS NOT NULL AND TRIM(vg.DESCRIPTION) != '' AND LOWER(TRIM(vg.DESCRIPTION)) != 'unassigned')
                        OR (t.CRNUMBER != '999999')
                        OR t.REGISTRATIONO IN (
                            SELECT DISTINCT REGNO FROM loadcons 
                            WHERE ((LOADEDDATE >= @MonthStart AND LOADEDDATE < @MonthEnd)
                                   OR (LOADEDDATE < @MonthStart AND COALESCE(OFFLOADEDDATE, @MonthStart) >= @MonthStart AND LOADEDDATE >= @LookbackDate))
                              AND CANCEL != 'Y' AND REGNO != '' AND REGNO IS NOT NULL
                        )
                        OR (
                            t.FLEETNO IN (
                                SELECT DISTINCT FLEETNO FROM loadcons 
                                WHERE ((LOADEDDATE >= @MonthStart AND LOADEDDATE < @MonthEnd)
                                       OR (LOADEDDATE < @MonthStart AND COALESCE(OFFLOADEDDATE, @MonthStart) >= @MonthStart AND LOADEDDATE >= @LookbackDate))
                                  AND CANCEL != 'Y' AND (REGNO = '' OR REGNO IS NULL) AND FLEETNO != '' AND FLEETNO IS NOT NULL
                            )
                        )
                        OR COALESCE(t.ALLOCATED, 'N') = 'Y'
                        OR COALESCE(t.ALLOCATEDLOADS, 0) > 0
                    )";
                }
            }

            // One parameter object serves every query variant, so each placeholder used by any
            // variant must be present here.
            var trucksResult = await connection.QueryAsync(trucksQuery, new { MonthStart = monthStart, MonthEnd = monthEnd, LookbackDate = lookbackDate, VehGroup = vehGroup, SearchPattern = searchPattern, CleanSearchPattern = cleanSearchPattern });
            // The rows are materialised because they are enumerated several times below.
            var trucks = trucksResult.ToList();

            // Returning early also avoids running the aggregate queries with empty IN lists.
            if (trucks.Count == 0)
            {
                return Ok(new List<object>());
            }

            // Aggregate MTD metrics
            // Group A: loads with REGNO populated
            var regNos = trucks.Select(t => (string?)t.RegistrationNo)
                               .Where(s => !string.IsNullOrEmpty(s))
                               .Distinct()
                               .ToList();

            // Keys ignore case, so a truck row still finds its totals when the load's REGNO
            // differs only in letter case.
            var aggByRegNo = new Dictionary<string, (decimal Rev, decimal Dist, int Count)>(StringComparer.OrdinalIgnoreCase);
            if (regNos.Count > 0)
            {
                // The totals cover only loads whose LOADEDDATE falls inside the month. Carry-over
                // loads that help select a truck are not counted, and zero or negative TOTALKILO
                // adds nothing to distance.
                var aggRegResult = await connection.QueryAsync(@"
                    SELECT REGNO as RegNo,
                           COALESCE(SUM(CINVTOTALEXCL), 0) as MtdRevenueExcl,
                           COALESCE(SUM(CASE WHEN TOTALKILO > 0 THEN TOTALKILO ELSE 0 END), 0) as MtdDistance,
                           COUNT(LOADCONNO) as LoadCount
                    FROM loadcons
                    WHERE LOADEDDATE >= @MonthStart AND LOADEDDATE < @MonthEnd
                      AND CANCEL != 'Y'
                      AND REGNO IN @RegNos
                    GROUP BY REGNO", new { MonthStart = monthStart, MonthEnd = monthEnd, RegNos = regNos });

                // Column values arrive as dynamic objects, so Convert normalises whatever numeric
                // types the driver returns. A row with a null or empty REGNO is skipped.
                foreach (var r in aggRegResult)
                {
                    string regNo = r.RegNo as string ?? "";
                    if (!string.IsNullOrEmpty(regNo))
                    {
                        aggByRegNo[regNo] = (Convert.ToDecimal(r.MtdRevenueExcl), Convert.ToDecimal(r.MtdDistance), Convert.ToInt32(r.LoadCount));
                    }
                }
            }

            // Group B: loads with REGNO blank (FLEETNO only)
            var fleetNos = trucks.Select(t => (string?)t.FleetNo)
                                 .Where(s => !string.IsNullOrEmpty(s))
                                 .Distinct()
                                 .ToList();

            // This holds totals only for loads with a blank REGNO. Because the two load sets never
            // overlap, a load is never counted through both dictionaries.
            var aggByFleetNo = new Dictionary<string, (decimal Rev, decimal Dist, int Count)>(StringComparer.OrdinalIgnoreCase);
            if (fleetNos.Count > 0)
            {
                // Dapper expands @FleetNos into one parameter per list item.
                var aggFleetResult = await connection.QueryAsync(@"
                    SELECT FLEETNO as FleetNo,
                           COALESCE(SUM(CINVTOTALEXCL), 0) as MtdRevenueExcl,
                           COALESCE(SUM(CASE WHEN TOTALKILO > 0 THEN TOTALKILO ELSE 0 END), 0) as MtdDistance,
                           COUNT(LOADCONNO) as LoadCount
                    FROM loadcons
                    WHERE LOADEDDATE >= @MonthStart AND LOADEDDATE < @MonthEnd
                      AND CANCEL != 'Y'
                      AND (REGNO = '' OR REGNO IS NULL)
                      AND FLEETNO IN @FleetNos
                    GROUP BY FLEETNO", new { MonthStart = monthStart, MonthEnd = monthEnd, FleetNos = fleetNos });

                foreach (var r in aggFleetResult)
                {
                    string fn = r.FleetNo as string ?? "";
                    if (!string.IsNullOrEmpty(fn))
                    {
                        aggByFleetNo[fn] = (Convert.ToDecimal(r.MtdRevenueExcl), Convert.ToDecimal(r.MtdDistance), Convert.ToInt32(r.LoadCount));
                    }
                }
            }

            // Combine results in memory and order naturally
            var resultList = trucks.Select(t =>
            {
                // Null database values become "", which never matches a dictionary key because
                // empty keys are never stored.
                string regNo = t.RegistrationNo as string ?? "";
                string fleetNo = t.FleetNo as string ?? "";
                
                decimal mtdRevenueExcl = 0;
                decimal mtdDistance = 0;
                int loadCount = 0;

                if (aggByRegNo.TryGetValue(regNo, out var regAgg))
                {
                    mtdRevenueExcl = regAgg.Rev;
                    mtdDistance = regAgg.Dist;
                    loadCount = regAgg.Count;
                }

                // Fleet totals are added on top of registration totals. For example, a truck with
                // 3 REGNO-matched loads worth 1000 and 1 blank-REGNO load worth 200 under its
                // fleet number shows revenue 1200 and a load count of 4.
                if (aggByFleetNo.TryGetValue(fleetNo, out var fleetAgg))
                {
                    mtdRevenueExcl += fleetAgg.Rev;
                    mtdDistance += fleetAgg.Dist;
                    loadCount += fleetAgg.Count;
                }

                // Suspended becomes true only for an exact, case-sensitive 'Y'. A null or any
                // other value gives false.
                return new
                {
                    FleetNo = fleetNo,
                    RegistrationNo = regNo,
                    Pbs = t.Pbs,
                    TrailerA = t.TrailerA,
                    TrailerB = t.TrailerB,
                    VehGroup = t.VehGroup,
                    CrNumber = t.CrNumber,
                    CofDate = t.CofDate,
                    Suspended = ((string)(t.Suspended ?? "N")).Equals("Y"),
                    SuspendedDate = t.SuspendedDate,
                    MtdRevenueExcl = mtdRevenueExcl,
                    MtdDistance = mtdDistance,
                    MtdLoadCount = loadCount
                };
            }).ToList();

            // Final natural sort in memory using NaturalStringComparer
            var sortedList = resultList.OrderBy(t => t.FleetNo ?? t.RegistrationNo ?? "", new NaturalStringComparer()).ToList();

            // Every row has a non-empty fleet number, since both query variants require FLEETNO to
            // be present, so the sort key is always the fleet number.
            return Ok(sortedList);
        }
    }
}
