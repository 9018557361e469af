/*
 * Builds the planner's monthly schedule: one row per load that falls in the requested month, plus
 * loads started in the 30 days before it that were still open at the month's start. The query
 * scope comes from either a fleet/registration search or a vehicle group; the search wins when
 * both are given, and ALL_OPS, UNASSIGNED_SUBS or no group means no filter. Up to four queries run
 * on one open connection in a fixed order: truck-to-trailer slots, matching trucks, the loads
 * themselves, then site dates for those loads. Each load row is then enriched with fallback
 * trailers, a status label, display names and durations.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Data;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        /// <summary>
        /// GET planner/all-schedules returns 200 with a JSON array of anonymous objects, one per
        /// load, ordered by LOADEDDATE; the array is empty when nothing matches.
        /// </summary>
        [HttpGet("planner/all-schedules")]
        public async Task<IActionResult> GetPlannerAllSchedules([FromQuery] string month = null, [FromQuery] string vehGroup = null, [FromQuery] string search = null)
        {
            // Gets its value either from the parse below or from the fallback, so it is always the
            // first day of a month at midnight.
            DateTime monthStart;
            // The month is expected as "yyyy-MM"; appending "-01" makes "2024-02" parse as
            // 2024-02-01. A missing value or one that does not parse falls back to the first day
            // of the current month.
            if (string.IsNullOrEmpty(month) || !DateTime.TryParse(month + "-01", out monthStart))
            {
                // Uses the server's local date, so the default month follows the server clock.
                monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            }
            // monthEnd is the first day of the next month at midnight and is used as an exclusive
            // bound (LOADEDDATE < @MonthEnd), so every time on the last day is included. Example:
            // month "2024-02" gives 2024-02-01 up to, but not including, 2024-03-01.
            DateTime monthEnd = monthStart.AddMonths(1);
            // Start of the carry-over window. For February 2024 this is 2024-01-02, and a load
            // loaded on or after that date but before February still shows if it was not offloaded
            // before 2024-02-01.
            DateTime lookbackDate = monthStart.AddDays(-30);

            // The using declaration disposes the connection when the method returns, after all
            // queries below have run on it.
            using var connection = _dbConnectionFactory.CreateConnection();
            // Opened once so that every later QueryAsync call reuses the same open connection.
            connection.Open();
            
            // Build LIKE patterns from the search input
            string searchPattern = !string.IsNullOrWhiteSpace(search) ? $"%{search.Trim()}%" : null;
            
            // Strip standard spaces, hyphens, and underscores from the user search term for a clean alphanumeric comparison
            string cleanSearchStr = !string.IsNullOrWhiteSpace(search) ? search.Trim().Replace(" ", "").Replace("-", "").Replace("_", "") : null;
            // Null when the search holds only separators: "--" cleans to "", so the cleaned LIKE
            // clauses compare against NULL and match nothing, while the raw pattern still applies.
            string cleanSearchPattern = !string.IsNullOrWhiteSpace(cleanSearchStr) ? $"%{cleanSearchStr}%" : null;

            // 1. Fetch the TRUCKTRAILERS mapping that drives the trailer slot order.
            // trucktrailers stores the truck as TRUCKREGNO; truckinfo stores the fleet as
            // FLEETNO. VEHGROUP lives on truckinfo.
            // When searching, also match against the cleaned alphanumeric version of both
            // FLEETNO and REGISTRATIONO by stripping whitespaces, hyphens, and underscores.
            string truckTrailersSql;
            // The same three-way choice (search, specific group, everything) is repeated in steps
            // 2 and 3, so a change to one condition must be made in all three places to keep them
            // in step.
            if (!string.IsNullOrWhiteSpace(searchPattern))
            {
                // Search mode keeps only trailer rows whose truck matches the search on fleet
                // number or registration, in raw or separator-stripped form, and is not suspended.
                truckTrailersSql = @"
                    SELECT tt.TRUCKREGNO as TruckRegNo, tt.TRAILERREGNO as TrailerRegNo, tt.TRAILERPOS as TrailerPos
                    FROM trucktrailers tt
                    WHERE tt.TRUCKREGNO IN (
                        SELECT REGISTRATIONO FROM truckinfo 
                        WHERE (
                            FLEETNO LIKE @SearchPattern 
                            OR REGISTRATIONO LIKE @SearchPattern
                            OR REPLACE(REPLACE(REPLACE(FLEETNO, ' ', ''), '-', ''), '_', '') LIKE @CleanSearchPattern
                            OR REPLACE(REPLACE(REPLACE(REGISTRATIONO, ' ', ''), '-', ''), '_', '') LIKE @CleanSearchPattern
                        )
                          AND COALESCE(SUSPENDED, 'N') != 'Y'
                    )
                    ORDER BY tt.TRAILERPOS";
            }
            else if (!string.IsNullOrWhiteSpace(vehGroup) && vehGroup != "ALL_OPS" && vehGroup != "UNASSIGNED_SUBS")
            {
                // Group mode takes trucks in the group, plus trucks with no group (null or 0)
                // whose CRNUMBER is not '999999'. Suspended trucks are excluded in both this mode
                // and search mode.
                truckTrailersSql = @"
                    SELECT tt.TRUCKREGNO as TruckRegNo, tt.TRAILERREGNO as TrailerRegNo, tt.TRAILERPOS as TrailerPos
                    FROM trucktrailers tt
                    WHERE tt.TRUCKREGNO IN (
                        SELECT REGISTRATIONO FROM truckinfo 
                        WHERE (VEHGROUP = @VehGroup OR (CRNUMBER != '999999' AND COALESCE(VEHGROUP, 0) = 0))
                          AND COALESCE(SUSPENDED, 'N') != 'Y'
                    )
                    ORDER BY tt.TRAILERPOS";
            }
            else
            {
                // With no search and no specific group, every trailer mapping is loaded, with no
                // suspension filter.
                truckTrailersSql = @"SELECT tt.TRUCKREGNO as TruckRegNo, tt.TRAILERREGNO as TrailerRegNo, tt.TRAILERPOS as TrailerPos 
                          FROM trucktrailers tt
                          ORDER BY tt.TRAILERPOS";
            }

            // Dapper ignores parameters that the chosen SQL text does not reference, so one object
            // serves all three variants.
            var truckTrailersData = await connection.QueryAsync(truckTrailersSql, new {
                VehGroup = vehGroup,
                SearchPattern = searchPattern,
                CleanSearchPattern = cleanSearchPattern
            });
            // Materialised so the rows are read once and then grouped in memory.
            var truckTrailersList = truckTrailersData.ToList();
            // Maps each truck registration to a (slot A, slot B) trailer pair, used later for
            // loads that have no trailers of their own. Example: rows pos 1 "T1" and pos 2 "T2"
            // give ("T1","T2"); rows pos 0 "T0" and pos 1 "T1" give ("T1",""), because pos 1 wins
            // slot A and then cannot also be slot B.
            var truckTrailersLookup = truckTrailersList.GroupBy(t => (string)t.TruckRegNo)
                .ToDictionary(g => g.Key, g => {
                    // Empty strings, not null, so a truck with no usable slot still yields a pair
                    // that callers can test with IsNullOrWhiteSpace.
                    string tA = "";
                    string tB = "";
                    
                    // Slot A is the row with TRAILERPOS == 1, falling back to TRAILERPOS == 0.
                    var slotA = g.FirstOrDefault(t => Convert.ToInt32(t.TrailerPos) == 1);
                    if (slotA == null) {
                        slotA = g.FirstOrDefault(t => Convert.ToInt32(t.TrailerPos) == 0);
                    }
                    if (slotA != null) {
                        tA = (string)slotA.TrailerRegNo;
                    }
                    
                    // Slot B resides in the row with TRAILERPOS == 2, else a TRAILERPOS == 1 row that differs from slot A.
                    var slotB = g.FirstOrDefault(t => Convert.ToInt32(t.TrailerPos) == 2);
                    if (slotB != null) {
                        tB = (string)slotB.TrailerRegNo;
                    } else {
                        // Only reached with no position 2 row. If slot A came from position 1,
                        // this finds the same row, so slot B stays empty unless slot A came from
                        // position 0.
                        var slot1 = g.FirstOrDefault(t => Convert.ToInt32(t.TrailerPos) == 1);
                        if (slot1 != null && tA != (string)slot1.TrailerRegNo) {
                            tB = (string)slot1.TrailerRegNo;
                        }
                    }
                    
                    // The tuple's Item1 and Item2 are read later as trailers A and B.
                    return (tA, tB);
                });

            // 2. Resolve matching fleet units and registration plates based on search sets
            List<string> matchedRegNos = new List<string>();
            // Both lists stay empty when no search or specific group is given; step 3 does not
            // read them in that case.
            List<string> matchedFleetNos = new List<string>();

            // Uses the same match rules as the search branch of step 1, but also drops trucks with
            // an empty FLEETNO.
            if (!string.IsNullOrWhiteSpace(searchPattern))
            {
                // Fetch both FLEETNO and REGISTRATIONO to find matches
                string fleetSql = @"
                    SELECT REGISTRATIONO as RegNo, FLEETNO as FleetNo
                    FROM truckinfo
                    WHERE (
                        FLEETNO LIKE @SearchPattern 
                        OR REGISTRATIONO LIKE @SearchPattern
                        OR REPLACE(REPLACE(REPLACE(FLEETNO, ' ', ''), '-', ''), '_', '') LIKE @CleanSearchPattern
                        OR REPLACE(REPLACE(REPLACE(REGISTRATIONO, ' ', ''), '-', ''), '_', '') LIKE @CleanSearchPattern
                    )
                      AND COALESCE(SUSPENDED, 'N') != 'Y'
                      AND FLEETNO != ''";

                // Returns dynamic Dapper rows, whose RegNo and FleetNo members come from the SQL
                // aliases.
                var matchedData = await connection.QueryAsync(fleetSql, new {
                    SearchPattern = searchPattern,
                    CleanSearchPattern = cleanSearchPattern
                });
                // Materialised once because the rows are projected twice below.
                var matchedList = matchedData.ToList();

                // Extract unique, non-null, non-empty RegNos and FleetNos using LINQ to Objects
                matchedRegNos = matchedList
                    .Select(t => (string)t.RegNo ?? "")
                    .Where(r => !string.IsNullOrEmpty(r))
                    .Distinct()
                    .ToList();

                // Fleet numbers are kept separately because step 3 matches loads by fleet number
                // only when their REGNO is blank.
                matchedFleetNos = matchedList
                    .Select(t => (string)t.FleetNo ?? "")
                    .Where(f => !string.IsNullOrEmpty(f))
                    .Distinct()
                    .ToList();
            }
            else if (!string.IsNullOrWhiteSpace(vehGroup) && vehGroup != "ALL_OPS" && vehGroup != "UNASSIGNED_SUBS")
            {
                // Standard group filtering sql statement
                string fleetSql = @"
                    SELECT REGISTRATIONO as RegNo, FLEETNO as FleetNo
                    FROM truckinfo
                    WHERE (
                        VEHGROUP = @VehGroup
                        OR (CRNUMBER != '999999' AND COALESCE(VEHGROUP, 0) = 0)
                        OR REGISTRATIONO IN (
                            SELECT DISTINCT REGNO FROM loadcons 
                            WHERE ((LOADEDDATE >= @MonthStart AND LOADEDDATE < @MonthEnd)
                                   OR (LOADEDDATE < @MonthStart AND COALESCE(OFFLOADEDDATE, @MonthStart) >= @MonthStart AND LOADEDDATE >= @LookbackDate))
                              AND CANCEL != 'Y' AND (VEHGROUP = @VehGroup OR COALESCE(VEHGROUP, 0) = 0)
                        )
                    )
                      AND COALESCE(SUSPENDED, 'N') != 'Y'
                      AND FLEETNO != ''";

                // No search parameters here; the date bounds feed the loadcons subquery.
                var matchedData = await connection.QueryAsync(fleetSql, new {
                    VehGroup = vehGroup,
                    MonthStart = monthStart,
                    MonthEnd = monthEnd,
                    LookbackDate = lookbackDate
                });
                // Materialised so the two projections below do not re-enumerate the query result.
                var matchedList = matchedData.ToList();

                // Same de-duplication as in the search branch, so blank registrations never reach
                // the IN list.
                matchedRegNos = matchedList
                    .Select(t => (string)t.RegNo ?? "")
                    .Where(r => !string.IsNullOrEmpty(r))
                    .Distinct()
                    .ToList();

                // Fleet numbers feed the blank-REGNO match in the group load query.
                matchedFleetNos = matchedList
                    .Select(t => (string)t.FleetNo ?? "")
                    .Where(f => !string.IsNullOrEmpty(f))
                    .Distinct()
                    .ToList();
            }

            // 3. Fetch loadcons only for matched fleet plates and fleet nos
            IEnumerable<dynamic> loadsData;
            // Search mode returns only loads tied to the trucks matched in step 2.
            if (!string.IsNullOrWhiteSpace(searchPattern))
            {
                // With no matching truck there is nothing to fetch, so the load query is skipped
                // and the result is empty.
                if (matchedRegNos.Count == 0 && matchedFleetNos.Count == 0)
                {
                    // An empty list keeps the later ToList and count checks uniform with the query
                    // path.
                    loadsData = new List<dynamic>();
                }
                else
                {
                    // Takes the loadcons columns with contract, client, driver, commodity and
                    // city/point names from left joins, so a load with a missing reference still
                    // appears, with null names. DriverName falls back to the raw DRIVER code.
                    string loadsSql = @"
                        SELECT l.*, c.CONTRACTNAME as ContractName, COALESCE(c.CLIENTLINKCONTRACT, 0) as ClientLinkContract, cl.DEB_NAME as ClientName, COALESCE(d.FULLNAMES, l.DRIVER) as DriverName,
                               com.NAME as CommodityName,
                               c_load.NAME as LoadCityName, lp_load.NAME as LoadingPointName,
                               c_off.NAME as OffloadCityName, lp_off.NAME as OffloadingPointName
                        FROM loadcons l
                        LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                        LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                        LEFT JOIN drivers d ON l.DRIVER = d.DRIVERNO
                        LEFT JOIN commodities com ON l.COMMODITIESNO = com.NO
                        LEFT JOIN city c_load ON l.LOADCITYNO = c_load.NO
                        LEFT JOIN loadinginfo lp_load ON l.LOADINGNO = lp_load.LOADINGNO
                        LEFT JOIN city c_off ON l.OFFLOADCITYNO = c_off.NO
                        LEFT JOIN loadinginfo lp_off ON l.OFFLOADINGNO = lp_off.LOADINGNO
                        WHERE ((l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE < @MonthEnd)
                               OR (l.LOADEDDATE < @MonthStart AND COALESCE(l.OFFLOADEDDATE, @MonthStart) >= @MonthStart AND l.LOADEDDATE >= @LookbackDate))
                          AND l.CANCEL != 'Y'
                          AND (
                              l.REGNO IN @RegNos
                              OR ((l.REGNO IS NULL OR l.REGNO = '') AND l.FLEETNO IN @FleetNos)
                          )
                        ORDER BY l.LOADEDDATE ASC";
                    
                    // Dapper expands "IN @RegNos" into one parameter per list item. When one list
                    // is empty, a one-element list is passed instead so the IN clause always has
                    // at least one value.
                    var regNosParam = matchedRegNos.Count > 0 ? matchedRegNos : new List<string> { "__NONE__" };
                    // Same rule for fleet numbers; reached when, for example, registrations
                    // matched but none of those trucks had a non-blank fleet number.
                    var fleetNosParam = matchedFleetNos.Count > 0 ? matchedFleetNos : new List<string> { "__NONE__" };

                    // Rows come back ordered by LOADEDDATE, and that order is kept in the final
                    // results.
                    loadsData = await connection.QueryAsync(loadsSql, new {
                        MonthStart = monthStart,
                        MonthEnd = monthEnd,
                        LookbackDate = lookbackDate,
                        RegNos = regNosParam,
                        FleetNos = fleetNosParam
                    });
                }
            }
            else if (!string.IsNullOrWhiteSpace(vehGroup) && vehGroup != "ALL_OPS" && vehGroup != "UNASSIGNED_SUBS")
            {
                // With no trucks in the group, the query is skipped even though loads tagged with
                // the group could exist.
                if (matchedRegNos.Count == 0 && matchedFleetNos.Count == 0)
                {
                    // Yields an empty result for this group and month.
                    loadsData = new List<dynamic>();
                }
                else
                {
                    // Differs from the search query only in also accepting any load whose own
                    // VEHGROUP equals the requested group, whatever its truck.
                    string loadsSql = @"
                        SELECT l.*, c.CONTRACTNAME as ContractName, COALESCE(c.CLIENTLINKCONTRACT, 0) as ClientLinkContract, cl.DEB_NAME as ClientName, COALESCE(d.FULLNAMES, l.DRIVER) as DriverName,
                               com.NAME as CommodityName,
                               c_load.NAME as LoadCityName, lp_load.NAME as LoadingPointName,
                               c_off.NAME as OffloadCityName, lp_off.NAME as OffloadingPointName
                        FROM loadcons l
                        LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                        LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                        LEFT JOIN drivers d ON l.DRIVER = d.DRIVERNO
                        LEFT JOIN commodities com ON l.COMMODITIESNO = com.NO
                        LEFT JOIN city c_load ON l.LOADCITYNO = c_load.NO
                        LEFT JOIN loadinginfo lp_load ON l.LOADINGNO = lp_load.LOADINGNO
                        LEFT JOIN city c_off ON l.OFFLOADCITYNO = c_off.NO
                        LEFT JOIN loadinginfo lp_off ON l.OFFLOADINGNO = lp_off.LOADINGNO
                        WHERE ((l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE < @MonthEnd)
                               OR (l.LOADEDDATE < @MonthStart AND COALESCE(l.OFFLOADEDDATE, @MonthStart) >= @MonthStart AND l.LOADEDDATE >= @LookbackDate))
                          AND l.CANCEL != 'Y'
                          AND (
                              l.VEHGROUP = @VehGroup
                              OR l.REGNO IN @RegNos
                              OR ((l.REGNO IS NULL OR l.REGNO = '') AND l.FLEETNO IN @FleetNos)
                          )
                        ORDER BY l.LOADEDDATE ASC";
                    
                    // Same one-element rule as the search branch, so both IN clauses always carry
                    // at least one value.
                    var regNosParam = matchedRegNos.Count > 0 ? matchedRegNos : new List<string> { "__NONE__" };
                    // The fleet list may be the only non-empty one, for example when every matched
                    // truck lacked a registration.
                    var fleetNosParam = matchedFleetNos.Count > 0 ? matchedFleetNos : new List<string> { "__NONE__" };

                    // VehGroup is passed here because only this variant of the load query uses it.
                    loadsData = await connection.QueryAsync(loadsSql, new {
                        MonthStart = monthStart,
                        MonthEnd = monthEnd,
                        LookbackDate = lookbackDate,
                        VehGroup = vehGroup,
                        RegNos = regNosParam,
                        FleetNos = fleetNosParam
                    });
                }
            }
            else
            {
                // Standard complete fetch for ALL_OPS / UNASSIGNED_SUBS scopes
                string loadsSql = @"
                    SELECT l.*, c.CONTRACTNAME as ContractName, COALESCE(c.CLIENTLINKCONTRACT, 0) as ClientLinkContract, cl.DEB_NAME as ClientName, COALESCE(d.FULLNAMES, l.DRIVER) as DriverName,
                           com.NAME as CommodityName,
                           c_load.NAME as LoadCityName, lp_load.NAME as LoadingPointName,
                           c_off.NAME as OffloadCityName, lp_off.NAME as OffloadingPointName
                    FROM loadcons l
                    LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                    LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                    LEFT JOIN drivers d ON l.DRIVER = d.DRIVERNO
                    LEFT JOIN commodities com ON l.COMMODITIESNO = com.NO
                    LEFT JOIN city c_load ON l.LOADCITYNO = c_load.NO
                    LEFT JOIN loadinginfo lp_load ON l.LOADINGNO = lp_load.LOADINGNO
                    LEFT JOIN city c_off ON l.OFFLOADCITYNO = c_off.NO
                    LEFT JOIN loadinginfo lp_off ON l.OFFLOADINGNO = lp_off.LOADINGNO
                    WHERE ((l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE < @MonthEnd)
                           OR (l.LOADEDDATE < @MonthStart AND COALESCE(l.OFFLOADEDDATE, @MonthStart) >= @MonthStart AND l.LOADEDDATE >= @LookbackDate))
                      AND l.CANCEL != 'Y'
                    ORDER BY l.LOADEDDATE ASC";

                // The unfiltered branch needs only the date window; every non-cancelled load in
                // the month or carry-over window is returned.
                loadsData = await connection.QueryAsync(loadsSql, new {
                    MonthStart = monthStart,
                    MonthEnd = monthEnd,
                    LookbackDate = lookbackDate
                });
            }

            // Materialised because it is enumerated twice: once for the site batch and once to
            // build results.
            var loadsList = loadsData.ToList();

            // Maps each load number to its site dates; it is filled by one batch query rather than
            // one query per load.
            Dictionary<int, List<dynamic>> sitesLookup;
            // Skipping the batch when there are no loads also avoids building an IN () clause with
            // nothing in it.
            if (loadsList.Count > 0)
            {
                // Distinct integers are joined into the SQL text; for loads 101 and 102 this gives
                // "IN (101,102)".
                var distinctLoadConNos = loadsList.Select(l => Convert.ToInt32(l.LOADCONNO)).Distinct().ToList();
                string batchSitesSql = $@"
                    SELECT ls.loadconno, ls.Date
                    FROM loadconslots ls
                    WHERE ls.loadconno IN ({string.Join(",", distinctLoadConNos)})";
                // No parameters are bound, because the IDs are already part of the SQL text.
                var sitesData = await connection.QueryAsync(batchSitesSql);
                // Materialised before grouping.
                var allSites = sitesData.ToList();
                
                // Rows with a null loadconno are dropped before grouping. Each date is read as
                // Date, then date, then DATE, taking the first that is not null.
                sitesLookup = allSites
                    .Where(s => s.loadconno != null)
                    .GroupBy(s => Convert.ToInt32(s.loadconno))
                    .ToDictionary(g => (int)g.Key, g => g.Select(s => (object)(s.Date ?? s.date ?? s.DATE)).ToList());
            }
            else
            {
                // An empty lookup lets the loop below treat every load the same way.
                sitesLookup = new Dictionary<int, List<dynamic>>();
            }


            // 4. Compile final results with trailer slot resolution
            var results = new List<object>();
            // Builds one output object per load, keeping the LOADEDDATE order.
            foreach (var l in loadsList)
            {
                // Same conversion as the batch above, so the lookup keys match.
                int loadConNo = Convert.ToInt32(l.LOADCONNO);
                // A load with no site rows gets an empty list, not null, in SiteDates.
                List<dynamic> sites = sitesLookup.ContainsKey(loadConNo) ? sitesLookup[loadConNo] : new List<dynamic>();

                // A null REGNO becomes "", which has no key in the trailer lookup.
                string regNo = l.REGNO as string ?? "";
                // ("", "") is used when the truck has no trailer mapping or was filtered out in
                // step 1.
                var tMapping = truckTrailersLookup.ContainsKey(regNo) ? truckTrailersLookup[regNo] : ("", "");
                // The "as string" casts give null for a non-string value.
                string tA = l.TRAILERA as string;
                string tB = l.TRAILERB as string;
                
                // The load's own trailer wins unless it is null or blank. Example: TRAILERA null
                // and mapping ("T1","T2") gives TrailerA "T1"; TRAILERA "X9" stays "X9".
                string effectiveTA = string.IsNullOrWhiteSpace(tA) ? tMapping.Item1 : tA;
                string effectiveTB = string.IsNullOrWhiteSpace(tB) ? tMapping.Item2 : tB;

                // Flags default to "N" when null, so the status checks below never see null.
                string allocated = l.ALLOCATED as string ?? "N";
                string loaded = l.LOADED as string ?? "N";
                string offloaded = l.OFFLOADED as string ?? "N";
                string received = l.RECEIVED as string ?? "N";
                string filesScanned = l.FILESCANNED as string ?? "N";
                string cInvoiced = l.CINVOICED as string ?? "N";
                string cancel = l.CANCEL as string ?? "N";

                // Map friendly status
                string friendlyStatus = "Planned";
                // Checks run from the latest stage to the earliest and the first match wins.
                // Example: LOADED "Y" and RECEIVED "Y" gives "Completed". Both cases of "y" are
                // accepted, and any other value counts as not set.
                if (cancel == "Y" || cancel == "y") friendlyStatus = "Cancelled";
                else if (cInvoiced == "Y" || cInvoiced == "y") friendlyStatus = "Invoiced";
                else if (filesScanned == "Y" || filesScanned == "y") friendlyStatus = "Ready To Invoice";
                else if (received == "Y" || received == "y") friendlyStatus = "Completed";
                else if (offloaded == "Y" || offloaded == "y") friendlyStatus = "Delivered";
                else if (loaded == "Y" || loaded == "y") friendlyStatus = "Dispatch";
                else if (allocated == "Y" || allocated == "y") friendlyStatus = "Planned";

                // Each cast gives a nullable DateTime, so a missing time stays null both in the
                // output and in the duration calls.
                DateTime? loadStart = (DateTime?)l.LOADINGST;
                DateTime? loadEnd = (DateTime?)l.LOADINGET;
                DateTime? arrivalTime = (DateTime?)l.LOADINGARRTIME;
                DateTime? departureTime = (DateTime?)l.LOADINGDEPTIME;
                DateTime? offloadStart = (DateTime?)l.OFFLOADINGST;
                DateTime? offloadEnd = (DateTime?)l.OFFLOADINGET;
                DateTime? offArrivalTime = (DateTime?)l.OFFLOADINGARRTIME;
                DateTime? offDepartureTime = (DateTime?)l.OFFLOADINGDEPTIME;

                // Non-contract loads (CONTRACTNO -1): emit a display label instead of blank so the UI
                // shows "NON-CONTRACT: <Client Name>" (or "SPOT LOAD" when there is no client name).
                bool isNonContract = Convert.ToInt32(l.CONTRACTNO ?? 0) == -1;
                // Empty, not null, when the contract join found nothing.
                string contractName = (string)(l.ContractName ?? "");
                if (isNonContract && string.IsNullOrWhiteSpace(contractName))
                {
                    // A non-contract load with client "Acme" shows "NON-CONTRACT: Acme"; with no
                    // client name it shows "NON-CONTRACT: SPOT LOAD". A non-empty contract name is
                    // left as it is.
                    contractName = "NON-CONTRACT: " + (string)(l.ClientName ?? "SPOT LOAD");
                }

                // Location display: fall back to the city name when no point name exists.
                string loadPointName = (string)(l.LoadingPointName ?? "");
                // A blank point name also falls back to the city name.
                if (string.IsNullOrWhiteSpace(loadPointName))
                {
                    loadPointName = (string)(l.LoadCityName ?? "");
                }

                // Offload side follows the same point-then-city rule.
                string offPointName = (string)(l.OffloadingPointName ?? "");
                if (string.IsNullOrWhiteSpace(offPointName))
                {
                    offPointName = (string)(l.OffloadCityName ?? "");
                }

                // The outer Trim removes edge spaces: "Depot" and "" give "Depot ->", "" and
                // "Port" give "-> Port", and two blanks give "".
                string route = !string.IsNullOrWhiteSpace(loadPointName) || !string.IsNullOrWhiteSpace(offPointName)
                    ? $"{loadPointName} -> {offPointName}".Trim()
                    : "";

                // Dapper's dynamic rows implement IDictionary<string, object>, so a column can be
                // read by name without dynamic binding. If the cast fails, clientLinkContract
                // stays 0.
                var loadRow = l as IDictionary<string, object>;
                int clientLinkContract = 0;
                // ClientLinkContract is already COALESCEd to 0 in SQL, so a missing contract gives
                // 0, not null.
                if (loadRow != null && loadRow.TryGetValue("ClientLinkContract", out object clientLinkValue))
                {
                    clientLinkContract = Convert.ToInt32(clientLinkValue ?? 0);
                }

                // A load counts as linked if any of three signs is present: CLIENTLC is "y" or "Y"
                // (ignoring spaces and case), LINKEDLOADCON is above 0, or its contract has a
                // positive client link.
                bool isLinked = Convert.ToString(l.CLIENTLC ?? "").Trim().ToUpperInvariant() == "Y"
                    || Convert.ToInt32(l.LINKEDLOADCON ?? 0) > 0
                    || clientLinkContract > 0;

                // Calculate duration formatted strings for display
                string loadDuration = FormatDuration(loadStart, loadEnd);
                // Transit runs from the end of loading to the start of offloading, so it uses two
                // different timestamps.
                string transitDuration = FormatDuration(loadEnd, offloadStart);
                // Offloading time runs from offloading start to offloading end.
                string offloadDuration = FormatDuration(offloadStart, offloadEnd);

                // Raw columns are passed through with their database casing, next to the derived
                // fields. fleetno prefers a lowercase column and then FLEETNO, and MEMO is sent
                // twice, as MEMO and as Notes, both "" when null.
                results.Add(new {
                    LOADCONNO = l.LOADCONNO,
                    CONTRACTNO = l.CONTRACTNO,
                    ContractName = contractName,
                    IsNonContract = isNonContract,
                    COMMODITIESNO = l.COMMODITIESNO,
                    CommodityName = l.CommodityName ?? "",
                    LOADCITYNO = l.LOADCITYNO,
                    LOADINGNO = l.LOADINGNO,
                    LOADINGNO2 = l.LOADINGNO2,
                    LOADINGNO3 = l.LOADINGNO3,
                    OFFLOADCITYNO = l.OFFLOADCITYNO,
                    OFFLOADINGNO = l.OFFLOADINGNO,
                    OFFLOADINGNO2 = l.OFFLOADINGNO2,
                    OFFLOADINGNO3 = l.OFFLOADINGNO3,
                    LoadingPointName = loadPointName,
                    OffloadingPointName = offPointName,
                    Route = route,
                    INVRATE = l.INVRATE,
                    INVLOADING = l.INVLOADING,
                    INVOFFLOADING = l.INVOFFLOADING,
                    SITES = l.SITES,
                    LOADTYPES = l.LOADTYPES,
                    ClientName = l.ClientName,
                    DEBCODE = l.DEBCODE,
                    REGNO = l.REGNO,
                    fleetno = l.fleetno as string ?? l.FLEETNO as string ?? "",
                    DRIVER = l.DRIVER,
                    DriverName = l.DriverName ?? l.DRIVER,
                    driver2 = l.driver2,
                    TrailerA = effectiveTA,
                    TrailerB = effectiveTB,
                    LOADEDDATE = l.LOADEDDATE,
                    OFFLOADEDDATE = l.OFFLOADEDDATE,
                    CINVTONS = l.CINVTONS,
                    CINVRATE = l.CINVRATE,
                    CINVSUBT = l.CINVSUBT,
                    CINVTOTALEXCL = l.CINVTOTALEXCL,
                    CINVVAT = l.CINVVAT,
                    CINVVATPERC = l.CINVVATPERC,
                    CINVTOTAL = l.CINVTOTAL,
                    Kmrate = l.Kmrate,
                    kms = l.kms,
                    kmstotal = l.kmstotal,
                    TOTALKILO = l.TOTALKILO,
                    tollfees = l.tollfees,
                    COMPLETED = l.COMPLETED,
                    FriendlyStatus = friendlyStatus,
                    LOADED = loaded,
                    OFFLOADED = offloaded,
                    CLIENTLC = l.CLIENTLC,
                    LINKEDLOADCON = l.LINKEDLOADCON,
                    ClientLinkContract = clientLinkContract,
                    IsLinked = isLinked,
                    SiteDates = sites,
                    LoadDuration = loadDuration,
                    TransitDuration = transitDuration,
                    OffloadDuration = offloadDuration,
                    CORDERNO = l.CORDERNO as string,
                    DOCKETNO = l.DOCKETNO as string,
                    LOADWAYBILL = l.LOADWAYBILL as string,
                    OFFLOADWAYBILL = l.OFFLOADWAYBILL as string,
                    LOADTARE = l.LOADTARE,
                    LOADGROSS = l.LOADGROSS,
                    OFFTARE = l.OFFTARE,
                    OFFGROSS = l.OFFGROSS,
                    LOADINGST = loadStart,
                    LOADINGET = loadEnd,
                    LOADINGARRTIME = arrivalTime,
                    LOADINGDEPTIME = departureTime,
                    OFFLOADINGST = offloadStart,
                    OFFLOADINGET = offloadEnd,
                    OFFLOADINGARRTIME = offArrivalTime,
                    OFFLOADINGDEPTIME = offDepartureTime,
                    KILOREADING = l.KILOREADING,
                    KILOOFFLOAD = l.KILOOFFLOAD,
                    BOOKINGDATE = l.BOOKINGDATE,
                    BOOKINGTIME = l.BOOKINGTIME,
                    VEHGROUP = l.VEHGROUP,
                    MEMO = l.MEMO as string ?? "",
                    Notes = l.MEMO as string ?? ""
                });
            }

            // Sends the built list as the response body; an empty list is still a 200.
            return Ok(results);
        }
    }
}
