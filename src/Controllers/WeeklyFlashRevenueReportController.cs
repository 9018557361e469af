/*
 * Builds a monthly revenue flash report over HTTP. It reads one month of non-cancelled loads,
 * gives each load a section, an operation and a vehicle label, and rolls the loads up into
 * cumulative weekly figures. The GET action settles the month and builds the week cutoff columns,
 * then queries the loads and earlier odometer readings. It walks each registration's loads in date
 * order to work out per-load kilometres and pricing details. Those per-load breakdowns feed
 * BuildSectionGroup once per operation, and CombineTotalRows sums the resulting subtotal rows into
 * fleet totals and a combined total. Every calculation shares one week-column list and month
 * length, so all rows project with the same day counts.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Dapper;
using System.Data;
using System.Globalization;
using System;
using Microsoft.AspNetCore.Authorization;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Three route templates lead to the same GET action, so any of the three paths returns the
    /// same report.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Route("api/weekly-flash-revenue")]
    [Route("api/transport/reports/weekly-flash-revenue")]
    public class WeeklyFlashRevenueReportController : ControllerBase
    {
        /// <summary>
        /// Supplies the single connection that the action opens per request and uses for all of its
        /// queries.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// ASP.NET Core dependency injection supplies the factory; no connection is opened until a
        /// request arrives.
        /// </summary>
        public WeeklyFlashRevenueReportController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Produces the whole report in one request. Year and month default to today's values, and
        /// a fallback may move them. serviceDays is subtracted from each cutoff's day of month
        /// before projecting. fleetScope 'own' or 'subs' narrows the load query, and any other
        /// value keeps all fleets. The response echoes the values actually used.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetWeeklyFlashRevenue(
            [FromQuery] int? year = null,
            [FromQuery] int? month = null,
            [FromQuery] int serviceDays = 2,
            [FromQuery] string fleetScope = "own",
            [FromQuery] string priceMode = "contract")
        {
            // Disposed when the action returns; the queries below run on this one connection, one
            // after another.
            using var conn = _dbConnectionFactory.CreateConnection();
            
            // Defaults come from the server's local date; the fallback block below may replace
            // both together.
            int targetYear = year ?? DateTime.Today.Year;
            int targetMonth = month ?? DateTime.Today.Month;

            // Dynamic fallback if no records found in the calendar month
            if (!year.HasValue || !month.HasValue)
            {
                // Finds the most recent non-cancelled loading date, bounded below by a fixed floor
                // date and above by 31 days past today, so a load dated more than a month ahead is
                // not chosen.
                var detectSql = @"
                    SELECT MAX(LOADEDDATE) 
                    FROM loadcons 
                    WHERE LOADEDDATE IS NOT NULL 
                      AND COALESCE(CANCEL, 'N') != 'Y'
                      AND LOADEDDATE >= '2020-01-01' 
                      AND LOADEDDATE <= DATE_ADD(CURDATE(), INTERVAL 31 DAY)";
                // Null when no row matches; the inner block is then skipped and today's month
                // stands.
                var latestLoadDate = await conn.QueryFirstOrDefaultAsync<DateTime?>(detectSql);
                
                // The switch only happens when both year and month were omitted. If just one was
                // supplied, the other keeps today's value and the detected date is not applied.
                if (latestLoadDate.HasValue && !year.HasValue && !month.HasValue)
                {
                    var checkSql = @"
                        SELECT COUNT(*) FROM loadcons 
                        WHERE LOADEDDATE >= @Start AND LOADEDDATE <= @End
                          AND COALESCE(CANCEL, 'N') != 'Y'";
                    // Counts non-cancelled loads in today's month. Example: if the current month
                    // has no loads yet and the latest loading date is in the previous month, the
                    // count is 0 and the report moves to that previous month.
                    int currentCount = await conn.ExecuteScalarAsync<int>(checkSql, new
                    {
                        Start = new DateTime(targetYear, targetMonth, 1),
                        End = new DateTime(targetYear, targetMonth, DateTime.DaysInMonth(targetYear, targetMonth))
                    });
                    if (currentCount == 0)
                    {
                        targetYear = latestLoadDate.Value.Year;
                        targetMonth = latestLoadDate.Value.Month;
                    }
                }
            }

            // Clamped before any DateTime is built from it, so month=13 becomes December instead
            // of throwing. Negative serviceDays become 0 so they cannot push DaysCompleted above
            // the day of month.
            if (targetMonth < 1) targetMonth = 1;
            if (targetMonth > 12) targetMonth = 12;
            if (serviceDays < 0) serviceDays = 0;

            // The first and last day bound the load query, and daysInMonth is the month length
            // that every projection scales to.
            var monthStart = new DateTime(targetYear, targetMonth, 1);
            var daysInMonth = DateTime.DaysInMonth(targetYear, targetMonth);
            var monthEnd = new DateTime(targetYear, targetMonth, daysInMonth);

            // Generate Sunday + MonthEnd Weeks
            var weeks = BuildWeekColumns(targetYear, targetMonth, serviceDays);

            // Build fleet filter condition based on scope
            string fleetScopeFilter = "";
            // 'own' keeps loads whose horse has CRNUMBER '999999' or whose SUBCODE is '999999',
            // empty, '0' or null. The 'subs' filter keeps the remaining loads, so the two scopes
            // split the data. The scope is matched ignoring case, and only these fixed strings are
            // ever placed into the SQL.
            if (string.Equals(fleetScope, "own", StringComparison.OrdinalIgnoreCase))
            {
                fleetScopeFilter = "AND (t.CRNUMBER = '999999' OR l.SUBCODE = '999999' OR l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '' OR l.SUBCODE = '0')";
            }
            else if (string.Equals(fleetScope, "subs", StringComparison.OrdinalIgnoreCase))
            {
                fleetScopeFilter = "AND (t.CRNUMBER IS NULL OR t.CRNUMBER <> '999999') AND (l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) <> '' AND l.SUBCODE <> '0' AND l.SUBCODE <> '999999')";
            }

            // Load records for the month with vehicle, trailer, contract and route details
            var sqlLoads = $@"
                SELECT 
                    l.LOADCONNO AS CONSIGNMENTNO,
                    l.LOADEDDATE,
                    l.OFFLOADEDDATE AS OFFLOADDATE,
                    TRIM(COALESCE(l.REGNO, '')) AS REGNO,
                    TRIM(COALESCE(l.FLEETNO, '')) AS LOAD_FLEETNO,
                    TRIM(COALESCE(l.SUBCODE, '')) AS SUBCODE,
                    TRIM(COALESCE(NULLIF(t.FLEETNO, ''), l.FLEETNO, '')) AS HORSE_FLEETNO,
                    TRIM(COALESCE(t.CRNUMBER, '')) AS HORSE_CRNUMBER,
                    COALESCE(t.VEHGROUP, l.VEHGROUP) AS HORSE_VEHGROUP,
                    COALESCE(t.SITECODE, l.SITES) AS HORSE_SITES,
                    l.VEHGROUP AS LOAD_VEHGROUP,
                    l.SITES AS LOAD_SITES,
                    TRIM(COALESCE(vg.DESCRIPTION, '')) AS VEHGROUP_DESC,
                    TRIM(COALESCE(st.DESCRIPTION, '')) AS SITE_DESC,
                    TRIM(COALESCE(l.TRAILERA, '')) AS TRAILERA,
                    TRIM(COALESCE(tr.FLEETNO, '')) AS TRAILER_FLEETNO,
                    tr.VEHGROUP AS TRAILER_VEHGROUP,
                    TRIM(COALESCE(
                        (SELECT tt1.TRAILERREGNO FROM trucktrailers tt1 WHERE tt1.TRUCKREGNO = l.REGNO ORDER BY CASE WHEN tt1.TRAILERPOS = 1 THEN 0 WHEN tt1.TRAILERPOS = 0 THEN 1 ELSE 2 END, tt1.TRAILERPOS ASC LIMIT 1),
                        t.TRAILERA,
                        ''
                    )) AS DEFAULT_TRAILER_REG,
                    TRIM(COALESCE(dtr.FLEETNO, '')) AS DEFAULT_TRAILER_FLEETNO,
                    dtr.VEHGROUP AS DEFAULT_TRAILER_VEHGROUP,
                    l.CONTRACTNO,
                    TRIM(COALESCE(NULLIF(l.DEBCODE, ''), c.DEBCODE, '')) AS DEBCODE,
                    TRIM(COALESCE(cl.DEB_NAME, l.DEBCODE, '')) AS CNAME,
                    TRIM(COALESCE(li.NAME, lci.NAME, '')) AS CFROM,
                    TRIM(COALESCE(oli.NAME, oci.NAME, '')) AS CTO,
                    l.LOADMASS AS LOADTONS1,
                    l.OFFMASS AS OFFLOADTONS1,
                    l.CINVTONS,
                    l.CINVRATE,
                    l.Kmrate,
                    l.kms,
                    l.kmstotal,
                    l.tollfees,
                    l.KILOREADING,
                    l.KILOOFFLOAD,
                    l.TOTALKILO,
                    l.CINVSUBT,
                    l.CINVTOTALEXCL,
                    TRIM(COALESCE(c.CONTRACTNAME, '')) AS CONTRACT_CNAME,
                    TRIM(COALESCE(ctli.NAME, ctlci.NAME, '')) AS CONTRACT_LOADINGPOINT,
                    TRIM(COALESCE(ctoli.NAME, ctoci.NAME, '')) AS CONTRACT_OFFLOADINGPOINT,
                    TRIM(COALESCE(c.STRATERATE, 'N')) AS STRATERATE,
                    TRIM(COALESCE(c.INVLOADING, 'N')) AS INVLOADING,
                    TRIM(COALESCE(c.INVOFFLOADING, 'N')) AS INVOFFLOADING,
                    c.AVGTONS,
                    c.slots AS SLOTS,
                    c.DISTANCE AS CONTRACT_DISTANCE
                FROM loadcons l
                LEFT JOIN truckinfo t ON l.REGNO = t.REGISTRATIONO
                LEFT JOIN trailerainfo tr ON l.TRAILERA = tr.REGISTRATIONNO
                LEFT JOIN trailerainfo dtr ON dtr.REGISTRATIONNO = COALESCE(
                    (SELECT tt1.TRAILERREGNO FROM trucktrailers tt1 WHERE tt1.TRUCKREGNO = l.REGNO ORDER BY CASE WHEN tt1.TRAILERPOS = 1 THEN 0 WHEN tt1.TRAILERPOS = 0 THEN 1 ELSE 2 END, tt1.TRAILERPOS ASC LIMIT 1),
                    t.TRAILERA
                )
                LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN vehgroups vg ON COALESCE(NULLIF(l.VEHGROUP, 0), t.VEHGROUP, 0) = vg.CODE
                LEFT JOIN sites st ON COALESCE(NULLIF(l.SITES, 0), t.SITECODE, 0) = st.CODE
                LEFT JOIN clients cl ON COALESCE(NULLIF(l.DEBCODE, ''), c.DEBCODE) = cl.DEB_CODE
                LEFT JOIN city lci ON l.LOADCITYNO = lci.NO
                LEFT JOIN loadinginfo li ON l.LOADINGNO = li.LOADINGNO
                LEFT JOIN city oci ON l.OFFLOADCITYNO = oci.NO
                LEFT JOIN loadinginfo oli ON l.OFFLOADINGNO = oli.LOADINGNO
                LEFT JOIN city ctlci ON c.LOADCITYNO = ctlci.NO
                LEFT JOIN loadinginfo ctli ON c.LOADINGNO = ctli.LOADINGNO
                LEFT JOIN city ctoci ON c.OFFLOADCITYNO = ctoci.NO
                LEFT JOIN loadinginfo ctoli ON c.OFFLOADINGNO = ctoli.LOADINGNO
                WHERE l.LOADEDDATE >= @MonthStart
                  AND l.LOADEDDATE <= @MonthEnd
                  AND COALESCE(l.CANCEL, 'N') != 'Y'
                  {fleetScopeFilter}
                ORDER BY l.REGNO, l.LOADEDDATE, l.LOADCONNO";

            // Dates are passed as text. The end bound carries 23:59:59 so loads timed during the
            // last day are kept. In the query, the default trailer is the truck's linked trailer
            // at position 1 first, then position 0, then the lowest other position, falling back
            // to the truck record's trailer. Customer, route, group and site values fall back from
            // the load's fields to the contract's or truck's.
            var rawLoads = (await conn.QueryAsync<RawLoadRecord>(sqlLoads, new
            {
                MonthStart = monthStart.ToString("yyyy-MM-dd"),
                MonthEnd = monthEnd.ToString("yyyy-MM-dd 23:59:59")
            })).ToList();

            // Query previous starting period KiloOffload for KM calculation accuracy
            var sqlStartKilo = @"
                SELECT TRIM(REGNO) AS REGNO, KILOOFFLOAD AS LastKiloOffload
                FROM loadcons
                WHERE LOADEDDATE >= DATE_SUB(@MonthStart, INTERVAL 90 DAY)
                  AND LOADEDDATE < @MonthStart
                  AND COALESCE(CANCEL, 'N') != 'Y'
                  AND KILOOFFLOAD > 0
                ORDER BY LOADEDDATE DESC, LOADCONNO DESC";

            // Looks back 90 days before the month for positive offload readings, newest first, so
            // the first row seen for each registration is its latest reading before the month.
            var startKiloRowsSql = await conn.QueryAsync<(string REGNO, decimal LastKiloOffload)>(sqlStartKilo, new
            {
                MonthStart = monthStart.ToString("yyyy-MM-dd")
            });

            var startKiloRows = startKiloRowsSql;
            // Matches registrations ignoring case, like the grouping below. The ContainsKey check
            // keeps only the first, newest, reading for each registration.
            var startKiloByReg = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in startKiloRows)
            {
                if (!string.IsNullOrEmpty(x.REGNO) && !startKiloByReg.ContainsKey(x.REGNO))
                {
                    startKiloByReg[x.REGNO] = x.LastKiloOffload;
                }
            }

            var allLoadBreakdowns = new List<LoadBreakdownDto>();

            // Each registration is handled on its own so odometer readings chain only between
            // loads of the same truck. Null registrations share the empty-string key.
            foreach (var regGrouping in rawLoads.GroupBy(r => r.REGNO ?? "", StringComparer.OrdinalIgnoreCase))
            {
                // Sorted by date and then consignment number; the kilometre chaining below depends
                // on this order.
                var regLoads = regGrouping.OrderBy(x => x.LOADEDDATE).ThenBy(x => x.CONSIGNMENTNO).ToList();

                // Baseline odometer: the latest pre-month offload reading, else the first positive
                // loading reading inside the month, else 0.
                decimal periodKilo = startKiloByReg.TryGetValue(regGrouping.Key, out var sVal) ? sVal : 0;
                if (periodKilo <= 0)
                {
                    periodKilo = regLoads.Select(x => x.KILOREADING ?? 0m).FirstOrDefault(kr => kr > 0);
                }

                // Trailer fleet number for the whole month: the first one any load names, else the
                // first default trailer fleet. Classification uses it for loads that name no
                // trailer of their own.
                string periodTrailerFleet = regLoads.Select(x => (x.TRAILER_FLEETNO ?? "").Trim()).FirstOrDefault(tf => !string.IsNullOrEmpty(tf)) ?? "";
                if (periodTrailerFleet == "")
                    periodTrailerFleet = regLoads.Select(x => (x.DEFAULT_TRAILER_FLEETNO ?? "").Trim()).FirstOrDefault(tf => !string.IsNullOrEmpty(tf)) ?? "";

                // FirstOrDefault over the projected strings returns null when nothing matches, so
                // the default trailer registration and then the empty string take over.
                string periodTrailerReg = regLoads.Select(x => (x.TRAILERA ?? "").Trim()).FirstOrDefault(tr => !string.IsNullOrEmpty(tr)) ?? regLoads.Select(x => (x.DEFAULT_TRAILER_REG ?? "").Trim()).FirstOrDefault(tr => !string.IsNullOrEmpty(tr)) ?? "";

                // lastKnownKilo tracks the latest positive offload reading. segmentStartKilo is
                // the baseline for the current run of loads that share one vehicle label, and
                // previousTripLogKey holds that label.
                decimal lastKnownKilo = periodKilo;
                string? previousTripLogKey = null;
                decimal segmentStartKilo = periodKilo;

                foreach (var load in regLoads)
                {
                    // Classify using original horse regno and fleetno overrides
                    var (section, operation, vehicleLabel) = ClassifyLoadVehicleAndOperation(load, periodTrailerFleet);

                    // Segment Start Kilo Reset Logic: reset baseline when vehicle/operation group shifts
                    if (!string.Equals(previousTripLogKey, vehicleLabel, StringComparison.OrdinalIgnoreCase))
                    {
                        // The key starts as null, so the first load always opens a segment. A
                        // label change starts a new segment from the last offload reading, or from
                        // this load's loading reading when none is known. Kilometres are later
                        // summed per registration and segment start pair.
                        previousTripLogKey = vehicleLabel;
                        segmentStartKilo = lastKnownKilo > 0 ? lastKnownKilo : (load.KILOREADING ?? 0m);
                    }

                    // A missing reading becomes 0, which the checks below treat as no reading.
                    decimal kReading = load.KILOREADING ?? 0m;
                    decimal kOffload = load.KILOOFFLOAD ?? 0m;
                    decimal loadKmTrip = 0;

                    // Trip kilometres are measured from the previous offload reading when the
                    // odometer moved forward from it, otherwise from this load's own loading
                    // reading. Example: a last offload of 120,000 and this offload of 120,450 give
                    // 450. With no prior reading, loading at 80,100 and offloading at 80,400 give
                    // 300. A reading that goes backwards gives 0.
                    if (kOffload > 0)
                    {
                        if (lastKnownKilo > 0 && kOffload >= lastKnownKilo)
                        {
                            loadKmTrip = kOffload - lastKnownKilo;
                        }
                        else if (kReading > 0 && kOffload >= kReading)
                        {
                            loadKmTrip = kOffload - kReading;
                        }
                        // Updated even when the reading went backwards, so the next load measures
                        // from this reading.
                        lastKnownKilo = kOffload;
                    }

                    // Revenue is the captured invoice total; ResolveLoadRevenueFromLoadcons holds
                    // the zero cases and the formula text.
                    var pricing = ResolveLoadRevenueFromLoadcons(load);

                    // Trailer fields fall back to the month-level values when the load names none,
                    // and customer and route names fall back to the contract's values. Figures are
                    // rounded here, so every later sum works on rounded per-load values.
                    allLoadBreakdowns.Add(new LoadBreakdownDto
                    {
                        ConsignmentNo = load.CONSIGNMENTNO,
                        LoadedDate = load.LOADEDDATE?.ToString("yyyy-MM-dd") ?? "",
                        OffloadDate = load.OFFLOADDATE?.ToString("yyyy-MM-dd") ?? "",
                        RegNo = load.REGNO ?? "",
                        HorseFleetNo = load.HORSE_FLEETNO ?? "",
                        TrailerRegNo = !string.IsNullOrEmpty(load.TRAILERA) ? load.TRAILERA : periodTrailerReg,
                        TrailerFleetNo = !string.IsNullOrEmpty(load.TRAILER_FLEETNO) ? load.TRAILER_FLEETNO : periodTrailerFleet,
                        Section = section,
                        Operation = operation,
                        VehicleLabel = vehicleLabel,
                        ContractCode = (load.CONTRACTNO ?? 0).ToString(),
                        CustomerName = string.IsNullOrEmpty(load.CNAME) ? (load.CONTRACT_CNAME ?? "") : load.CNAME,
                        RouteFrom = string.IsNullOrEmpty(load.CFROM) ? (load.CONTRACT_LOADINGPOINT ?? "") : load.CFROM,
                        RouteTo = string.IsNullOrEmpty(load.CTO) ? (load.CONTRACT_OFFLOADINGPOINT ?? "") : load.CTO,
                        PricingMethod = pricing.PricingMethod,
                        PricingFormulaText = pricing.FormulaText,
                        Tons = Math.Round(pricing.BillableTons, 2),
                        Slots = pricing.Slots,
                        Rate = Math.Round(pricing.LineRate, 2),
                        KmPrice = Math.Round(pricing.KmRate, 2),
                        KiloReading = Math.Round(kReading, 0),
                        KiloOffload = Math.Round(kOffload, 0),
                        StartPeriodKilo = Math.Round(segmentStartKilo, 0),
                        LoadKm = Math.Round(loadKmTrip, 0),
                        CalculatedRevenue = Math.Round(pricing.Revenue, 2),
                        CapturedSubTotal = Math.Round(load.CINVTOTALEXCL ?? load.CINVSUBT ?? 0, 2)
                    });
                }
            }

            // Find legacy artificial "Pvl Adhoc" legacy loads in N2/N5/N6/N8... (horse N or purple trailer)
            var hasLegacyNFleetMarkers = allLoadBreakdowns.Any(l => (l.HorseFleetNo.StartsWith("N", StringComparison.OrdinalIgnoreCase) && l.HorseFleetNo.Length <= 4) ||
                                                                    PurpleTankerTrailers.Contains(l.TrailerFleetNo) ||
                                                                    PurpleMolTrailers.Contains(l.TrailerFleetNo) ||
                                                                    l.Operation == "POWERVILLE" ||
                                                                    l.Operation == "DANIELSKUIL" ||
                                                                    l.Operation == "MOL" ||
                                                                    l.Operation == "R/BAY");

            // When any load shows one of the markers above, these fixed label lists seed their
            // groups, so those rows appear even with no loads. Otherwise each group lists only
            // labels found in the data. N3 and N13 appear in both the N-Fleet and R/BAY lists and
            // so get a row in each. Each load is still counted once, because every group filters
            // by both section and operation.
            var nLabelsBaselineArray = hasLegacyNFleetMarkers ? new[] { "N2", "N3", "N5", "N6", "N8", "N9", "N10", "N11", "N12", "N13", "N14", "N15", "ADHOC" } : Array.Empty<string>();
            var rBayLabelsBaselineArray = hasLegacyNFleetMarkers ? new[] { "N3", "N13" } : Array.Empty<string>();

            var pvlLabelsBaselineArray = hasLegacyNFleetMarkers ? new[] { "128 Pvl", "131 Pvl", "132 Pvl", "133 Pvl", "134 Pvl", "135 Pvl", "136 Pvl", "130 Pvl Adhoc" } : Array.Empty<string>();
            var dkLabelsBaselineArray = hasLegacyNFleetMarkers ? new[] { "131 DK", "132 DK", "133 DK", "134 DK", "136 DK", "141 DK", "142 DK", "143 DK", "144 DK" } : Array.Empty<string>();
            var tipLabelsBaselineArray = hasLegacyNFleetMarkers ? new[] { "6214 Tip" } : Array.Empty<string>();
            var molLabelsBaselineArray = hasLegacyNFleetMarkers ? new[] { "182 MOL", "183 MOL", "184 MOL" } : Array.Empty<string>();

            // Build independent sections
            var nGroup = BuildSectionGroup("N_FLEET", "N - Fleet", "N - Fleet", nLabelsBaselineArray, allLoadBreakdowns, weeks, daysInMonth, "TOTALS");
            // Sums the N-Fleet and R/BAY subtotals into one total flagged as a grand total; its
            // projections are recomputed from the summed actuals.
            var rBayGroup = BuildSectionGroup("R_BAY", "R/BAY", "R/BAY", rBayLabelsBaselineArray, allLoadBreakdowns, weeks, daysInMonth, "TOTALS");
            var totalNFleet = CombineTotalRows("TOTALS_N_FLEET", "N_FLEET_SUMMARY", "N - Fleet", "TOTALS - N Fleet", new[] { nGroup.TotalRow, rBayGroup.TotalRow }, weeks, daysInMonth, isGrandTotal: true);

            // The four F-Fleet groups share section key F_FLEET and differ only by operation name.
            // These names must equal the Operation strings returned by
            // ClassifyLoadVehicleAndOperation, or matching loads join no group.
            var pvlGroup = BuildSectionGroup("F_FLEET", "F-FLEET", "POWERVILLE", pvlLabelsBaselineArray, allLoadBreakdowns, weeks, daysInMonth, "TOTALS");
            var dkGroup = BuildSectionGroup("F_FLEET", "F-FLEET", "DANIELSKUIL", dkLabelsBaselineArray, allLoadBreakdowns, weeks, daysInMonth, "TOTALS");
            var tipGroup = BuildSectionGroup("F_FLEET", "F-FLEET", "TIPPER", tipLabelsBaselineArray, allLoadBreakdowns, weeks, daysInMonth, "TOTALS");
            var molGroup = BuildSectionGroup("F_FLEET", "F-FLEET", "MOL", molLabelsBaselineArray, allLoadBreakdowns, weeks, daysInMonth, "TOTALS");
            var totalFFleet = CombineTotalRows("TOTAL_F_FLEET", "F_FLEET_SUMMARY", "F-FLEET", "TOTAL - F FLEET", new[] { pvlGroup.TotalRow, dkGroup.TotalRow, tipGroup.TotalRow, molGroup.TotalRow }, weeks, daysInMonth, isGrandTotal: true);

            // Every classified load belongs to exactly one of the six groups, so adding the two
            // fleet totals counts each load once.
            var combinedTotal = CombineTotalRows("COMBINED_TOTAL", "COMBINED", "COMBINED", "COMBINED", new[] { totalNFleet, totalFFleet }, weeks, daysInMonth, isGrandTotal: true);

            // Returns the inputs actually used after fallback and clamping, the week columns,
            // every group and total, and the per-load breakdown sorted by date text and then
            // consignment number.
            return Ok(new
            {
                year = targetYear,
                month = targetMonth,
                monthName = monthStart.ToString("MMMM yyyy", CultureInfo.InvariantCulture),
                daysInMonth = daysInMonth,
                serviceDays = serviceDays,
                fleetScope = fleetScope,
                priceMode = priceMode,
                weeks = weeks,
                nFleetGroup = nGroup,
                rBayGroup = rBayGroup,
                totalNFleet = totalNFleet,
                fFleetGroups = new
                {
                    pvlGroup = pvlGroup,
                    dkGroup = dkGroup,
                    tipGroup = tipGroup,
                    molGroup = molGroup,
                    totalFFleet = totalFFleet
                },
                combinedTotal = combinedTotal,
                loadBreakdowns = allLoadBreakdowns.OrderBy(l => l.LoadedDate).ThenBy(l => l.ConsignmentNo).ToList()
            });
        }

        /// <summary>
        /// Makes one cumulative cutoff column per Sunday in the month, plus a month-end column when
        /// the last day is not a Sunday. DaysCompleted is the cutoff's day of month less
        /// serviceDays, floored at 0. Example: in a 30-day month with Sundays on days 5, 12, 19 and
        /// 26 and serviceDays 2, completed days are 3, 10, 17 and 24, and a fifth month-end column
        /// has 28. For the current month, columns stop at the first Sunday on or after today, and
        /// no month-end column follows it.
        /// </summary>
        private static List<WeekColumnDto> BuildWeekColumns(int year, int month, int serviceDays)
        {
            var cols = new List<WeekColumnDto>();
            int daysInMonth = DateTime.DaysInMonth(year, month);
            int weekNumber = 1;
            var today = DateTime.Today;
            // Only the current month is cut short; past and future months get every column.
            bool isCurrentMonth = (year == today.Year && month == today.Month);
            bool reachedToday = false;

            for (int day = 1; day <= daysInMonth; day++)
            {
                var d = new DateTime(year, month, day);
                if (d.DayOfWeek == DayOfWeek.Sunday)
                {
                    // The day of month counts the days since the month began, including the cutoff
                    // day itself.
                    int elapsed = d.Day;
                    int completed = Math.Max(0, elapsed - serviceDays);

                    cols.Add(new WeekColumnDto
                    {
                        WeekNumber = weekNumber,
                        Key = $"W{weekNumber}",
                        Label = $"Week {weekNumber} - {d.ToString("dd MMMM", CultureInfo.InvariantCulture)}",
                        SubLabel = $"Up to Sunday {d:dd MMM yyyy}",
                        CutoffDate = d.ToString("yyyy-MM-dd"),
                        IsSunday = true,
                        IsMonthEnd = (day == daysInMonth),
                        DaysAvailable = daysInMonth,
                        DaysCompleted = completed,
                        ServiceDays = serviceDays,
                        DaysElapsed = elapsed
                    });
                    weekNumber++;

                    // DateTime.Today has no time part, so a Sunday equal to today also stops the
                    // loop.
                    if (isCurrentMonth && d >= today)
                    {
                        reachedToday = true;
                        break;
                    }
                }
            }

            var monthEndDate = new DateTime(year, month, daysInMonth);
            // A month ending on a Sunday already got its month-end column from the loop. If today
            // falls after the current month's last Sunday, reachedToday stays false and the
            // month-end column is still added.
            if (!reachedToday && monthEndDate.DayOfWeek != DayOfWeek.Sunday)
            {
                int elapsed = monthEndDate.Day;
                int completed = Math.Max(0, elapsed - serviceDays);
                cols.Add(new WeekColumnDto
                {
                    WeekNumber = weekNumber,
                    Key = $"W{weekNumber}",
                    Label = $"Week {weekNumber} - {monthEndDate.ToString("dd MMMM", CultureInfo.InvariantCulture)}",
                    SubLabel = $"Month End ({monthEndDate:dd MMM yyyy})",
                    CutoffDate = monthEndDate.ToString("yyyy-MM-dd"),
                    IsSunday = false,
                    IsMonthEnd = true,
                    DaysAvailable = daysInMonth,
                    DaysCompleted = completed,
                    ServiceDays = serviceDays,
                    DaysElapsed = elapsed
                });
            }

            return cols;
        }

        /// <summary>
        /// Trailer fleet numbers treated as tankers; lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> PurpleTankerTrailers = new(StringComparer.OrdinalIgnoreCase)
        {
            "128", "130", "131", "132", "133", "134", "135", "136", "141", "142", "143", "144"
        };

        /// <summary>
        /// Trailer fleet numbers that make a load MOL whatever its other fields say.
        /// </summary>
        private static readonly HashSet<string> PurpleMolTrailers = new(StringComparer.OrdinalIgnoreCase)
        {
            "182", "183", "184"
        };

        /// <summary>
        /// Returns the captured invoice total as revenue, with formula text that only explains it
        /// and is never checked against it. Revenue is zero for contract names SERVICE, SERVICES,
        /// BREAKDOWN, PARK NO WORK or WASH, and for any load whose captured total is missing or not
        /// positive. Otherwise the method is STRAIGHT_RATE when the contract flag is 'Y',
        /// TON_X_RATE_PLUS_KM when both km rate and distance are positive, and TON_X_RATE in all
        /// other cases. Example: 34 t at R 250 with no toll gives '34.00 t × R 250.00'.
        /// </summary>
        private static (decimal Revenue, string PricingMethod, string FormulaText, decimal BillableTons, int Slots, decimal LineRate, decimal KmRate) ResolveLoadRevenueFromLoadcons(RawLoadRecord load)
        {
            // Trimmed and upper-cased before comparing, so a stored ' wash ' also matches.
            string cname = (load.CONTRACT_CNAME ?? "").Trim().ToUpperInvariant();
            
            // Service/Breakdown/Park No Work/Wash loads carry no freight revenue.
            if (cname == "SERVICE" || cname == "SERVICES" || cname == "BREAKDOWN" || 
                cname == "PARK NO WORK" || cname == "WASH")
            {
                // The formula text uses the contract name as stored, without trimming.
                return (0m, "SERVICE_ZERO", load.CONTRACT_CNAME + " (R 0)", 0m, 0, 0m, 0m);
            }

            decimal dbInvTotalExcl = load.CINVTOTALEXCL ?? 0m;
            decimal tons = load.CINVTONS ?? 0m;
            decimal rate = load.CINVRATE ?? 0m;
            decimal kmRate = load.Kmrate ?? 0m;
            decimal kms = load.kms ?? 0m;
            decimal tollfees = load.tollfees ?? 0m;
            int slots = load.SLOTS ?? 0;
            bool isStraightRate = string.Equals(load.STRATERATE, "Y", StringComparison.OrdinalIgnoreCase);

            // Tons, slots and rates are still returned so the breakdown shows them beside the zero
            // revenue.
            if (dbInvTotalExcl <= 0)
            {
                return (0m, "SERVICE_ZERO", "R 0.00", tons, slots, rate, kmRate);
            }

            if (isStraightRate)
            {
                // Straight-rate text counts slots instead of tons; the km and toll parts are
                // appended only when positive.
                string formula = $"({slots:N0} slots × R {rate:N2})";
                if (kmRate > 0 && kms > 0) formula += $" + ({kms:N0} km × R {kmRate:N2})";
                if (tollfees > 0) formula += $" + Toll R {tollfees:N2}";
                return (dbInvTotalExcl, "STRAIGHT_RATE", formula, tons, slots, rate, kmRate);
            }

            if (kmRate > 0 && kms > 0)
            {
                string formula = $"({tons:N2} t × R {rate:N2}) + ({kms:N0} km × R {kmRate:N2})";
                if (tollfees > 0) formula += $" + Toll R {tollfees:N2}";
                return (dbInvTotalExcl, "TON_X_RATE_PLUS_KM", formula, tons, slots, rate, kmRate);
            }

            // Number formats such as N2 follow the current culture's separators.
            string formulaTon = $"{tons:N2} t × R {rate:N2}";
            if (tollfees > 0) formulaTon += $" + Toll R {tollfees:N2}";
            return (dbInvTotalExcl, "TON_X_RATE", formulaTon, tons, slots, rate, kmRate);
        }

        /// <summary>
        /// Chooses a section, an operation and a row label through ordered rules; the first rule
        /// that matches wins, so reordering changes results. The order is MOL markers, tanker
        /// trailers on flatboard work, tipper markers, keywords in the vehicle-group or site
        /// descriptions, and then R/BAY or the N-Fleet default. The trailer is the load's own
        /// trailer fleet, else the month-level trailer, else the truck's default trailer.
        /// </summary>
        private static (string Section, string Operation, string VehicleLabel) ClassifyLoadVehicleAndOperation(RawLoadRecord load, string periodTrailerFleet)
        {
            // Fleet numbers and the debtor code are trimmed and upper-cased so the literal
            // comparisons below match exactly.
            string horse = (load.HORSE_FLEETNO ?? "").Trim().ToUpperInvariant();
            string trailer = !string.IsNullOrEmpty(load.TRAILER_FLEETNO) ? load.TRAILER_FLEETNO.Trim().ToUpperInvariant() : 
                             (!string.IsNullOrEmpty(periodTrailerFleet) ? periodTrailerFleet.Trim().ToUpperInvariant() : (load.DEFAULT_TRAILER_FLEETNO ?? "").Trim().ToUpperInvariant());
            string deb = (load.DEBCODE ?? "").Trim().ToUpperInvariant();

            // Missing group and site codes become 0, which matches none of the codes tested below.
            // tg prefers the load's trailer group over the default trailer's group.
            int lg = load.LOAD_VEHGROUP ?? 0;
            int ls = load.LOAD_SITES ?? 0;
            int hg = load.HORSE_VEHGROUP ?? 0;
            int hs = load.HORSE_SITES ?? 0;
            int tg = load.TRAILER_VEHGROUP ?? load.DEFAULT_TRAILER_VEHGROUP ?? 0;

            // Identify MOL tankers first
            if (PurpleMolTrailers.Contains(trailer) || deb == "C-LIM002" || lg == 4 || hg == 4 || tg == 4 || ls == 5 ||
                horse == "N1" || horse == "N4" || horse == "N7")
            {
                // The label keeps a MOL trailer as it is. Otherwise horses N1, N4 and N7 map to
                // 182, 183 and 184, and any other horse uses the trailer, or the horse itself when
                // no trailer is known. Example: horse N4 without a MOL trailer gives '183 MOL'.
                string trailerNorm = trailer;
                if (!PurpleMolTrailers.Contains(trailerNorm))
                {
                    trailerNorm = horse switch
                    {
                        "N1" => "182",
                        "N4" => "183",
                        "N7" => "184",
                        _ => string.IsNullOrEmpty(trailer) ? horse : trailer
                    };
                }
                return ("F_FLEET", "MOL", trailerNorm + " MOL");
            }

            // Empty unless the resolved trailer is a known tanker. The flatboard flag comes from
            // two debtor codes, or from group code 2 or 3 on the load, horse or trailer.
            string defaultPurpleTanker = PurpleTankerTrailers.Contains(trailer) ? trailer : "";
            bool isF_Fleet_Flatboard = (deb == "C-LIM001" || deb == "C-IDW002" || lg == 2 || lg == 3 || hg == 2 || hg == 3 || tg == 2 || tg == 3);

            // With no tanker attached, flatboard work and a trailer not starting with A or B, the
            // horse fleet number maps to a fixed tanker. Horse 6214 maps to 128 only when no
            // tipper group or site code is present. Otherwise it stays unmapped and reaches the
            // tipper rule further down.
            if (string.IsNullOrEmpty(defaultPurpleTanker) && isF_Fleet_Flatboard && !trailer.StartsWith("A") && !trailer.StartsWith("B"))
            {
                bool isTipperOnlyHorse = (horse == "6214" && (lg == 6 || lg == 8 || ls == 9 || ls == 10));
                if (!isTipperOnlyHorse)
                {
                    defaultPurpleTanker = horse switch
                    {
                        "6201" => "131",
                        "6220" => "132",
                        "6204" => "133",
                        "6213" => "134",
                        "6203" => "135",
                        "6202" => "136",
                        "6212" => "141",
                        "6218" => "142",
                        "6221" => "143",
                        "6219" => "144",
                        "6214" => "128",
                        _ => ""
                    };
                }
            }

            // Only flatboard loads that have a tanker reach this block; a tanker on other work
            // falls through to the later rules. Tankers 141 to 144 are always DK, 130 is the ad
            // hoc Pvl row, 128 and 135 are always Pvl, and the others are decided by debtor, group
            // and site codes.
            if (!string.IsNullOrEmpty(defaultPurpleTanker) && isF_Fleet_Flatboard)
            {
                if (defaultPurpleTanker == "141" || defaultPurpleTanker == "142" || defaultPurpleTanker == "143" || defaultPurpleTanker == "144")
                {
                    return ("F_FLEET", "DANIELSKUIL", defaultPurpleTanker + " DK");
                }
                if (defaultPurpleTanker == "130")
                {
                    return ("F_FLEET", "POWERVILLE", "130 Pvl Adhoc");
                }
                if (defaultPurpleTanker == "128" || defaultPurpleTanker == "135")
                {
                    return ("F_FLEET", "POWERVILLE", defaultPurpleTanker + " Pvl");
                }

                // Example: tanker 133 with load group 0, horse group 3 and site code not 3 stays
                // Powerville under debtor C-LIM001. Under any other debtor it becomes '133 DK'.
                bool isDanielskuil = (deb == "C-IDW002" || lg == 3 || ls == 3 || 
                                      (lg == 0 && hg == 3 && deb != "C-LIM001"));

                if (isDanielskuil)
                {
                    return ("F_FLEET", "DANIELSKUIL", defaultPurpleTanker + " DK");
                }
                return ("F_FLEET", "POWERVILLE", defaultPurpleTanker + " Pvl");
            }

            // Tipper markers are the tipper group or site codes, horse 6214, or a trailer starting
            // with B1. A load with no horse fleet number is labelled '6214 Tip'.
            if (lg == 6 || lg == 8 || ls == 9 || ls == 10 || horse == "6214" || trailer.StartsWith("B1"))
            {
                string labelName = !string.IsNullOrEmpty(horse) ? horse : "6214";
                return ("F_FLEET", "TIPPER", labelName + " Tip");
            }

            // No code-based rule matched, so description text decides. Each test is a substring
            // match, checked in the order Powerville, Danielskuil, MOL, Tipper. The base label is
            // the horse fleet number, else the upper-cased registration, else ADHOC.
            string vehDesc = (load.VEHGROUP_DESC ?? "").Trim().ToUpperInvariant();
            string siteDesc = (load.SITE_DESC ?? "").Trim().ToUpperInvariant();
            string baseLabel = !string.IsNullOrEmpty(horse) ? horse : (!string.IsNullOrEmpty(load.REGNO) ? load.REGNO.Trim().ToUpperInvariant() : "ADHOC");

            if (vehDesc.Contains("POWERVILLE") || siteDesc.Contains("POWERVILLE"))
            {
                return ("F_FLEET", "POWERVILLE", baseLabel + " Pvl");
            }
            if (vehDesc.Contains("DANIELSKUIL") || siteDesc.Contains("DANIELSKUIL"))
            {
                return ("F_FLEET", "DANIELSKUIL", baseLabel + " DK");
            }
            if (vehDesc.Contains("MOL") || siteDesc.Contains("MOL"))
            {
                return ("F_FLEET", "MOL", baseLabel + " MOL");
            }
            if (vehDesc.Contains("TIPPER") || siteDesc.Contains("TIPPER"))
            {
                return ("F_FLEET", "TIPPER", baseLabel + " Tip");
            }

            // R/BAY comes from code 7 on any group or site field, or from R/BAY text. It changes
            // only the section, never the label.
            bool isRBay = (lg == 7 || ls == 7 || hg == 7 || hs == 7 || 
                           vehDesc.Contains("R/BAY") || vehDesc.Contains("RICHARDS BAY") || siteDesc.Contains("R/BAY"));

            // Label choice: a short N fleet number as it is; else the base label with the
            // vehicle-group description in brackets, unless that description names the N fleet;
            // else the base label with the site description; else the bare base label. Example:
            // horse 6230 with description 'Flatdeck' gives '6230 (Flatdeck)'. The bracketed text
            // keeps its stored case.
            string resolvedLabel = (!string.IsNullOrEmpty(horse) && horse.StartsWith("N") && horse.Length <= 4) ? horse :
                                   (!string.IsNullOrEmpty(vehDesc) && !vehDesc.Contains("N-FLEET") && !vehDesc.Contains("N - FLEET")) ? baseLabel + " (" + load.VEHGROUP_DESC!.Trim() + ")" :
                                   (!string.IsNullOrEmpty(siteDesc)) ? baseLabel + " (" + load.SITE_DESC!.Trim() + ")" : baseLabel;

            if (isRBay)
            {
                return ("R_BAY", "R/BAY", resolvedLabel);
            }

            return ("N_FLEET", "N - Fleet", resolvedLabel);
        }

        /// <summary>
        /// Builds one report group for a section and operation: one row per label, followed by a
        /// subtotal row. Labels are the baseline list in its given order, then any other labels
        /// found in the loads, deduplicated ignoring case and sorted. Each row holds one cumulative
        /// metric per week column, so later weeks include the earlier loads.
        /// </summary>
        private static FlashSectionGroupDto BuildSectionGroup(
            string sectionKey,
            string groupTitle,
            string operationName,
            string[] baselineLabels,
            List<LoadBreakdownDto> allLoads,
            List<WeekColumnDto> weeks,
            int daysInMonth,
            string totalLabel)
        {
            var groupLoads = allLoads.Where(l => string.Equals(l.Section, sectionKey, StringComparison.OrdinalIgnoreCase) &&
                                                string.Equals(l.Operation, operationName, StringComparison.OrdinalIgnoreCase)).ToList();

            var labels = new List<string>(baselineLabels);

            // OrderBy uses the default string comparer, so the sort follows culture rules rather
            // than ordinal order.
            var dynamicLabels = groupLoads.Select(l => l.VehicleLabel)
                                          .Where(lbl => !string.IsNullOrWhiteSpace(lbl) && !labels.Contains(lbl, StringComparer.OrdinalIgnoreCase))
                                          .Distinct(StringComparer.OrdinalIgnoreCase)
                                          .OrderBy(lbl => lbl)
                                          .ToList();

            labels.AddRange(dynamicLabels);

            var vehicleRows = new List<FlashRowDto>();

            foreach (var label in labels)
            {
                var labelLoads = groupLoads.Where(l => string.Equals(l.VehicleLabel, label, StringComparison.OrdinalIgnoreCase)).ToList();
                // Identity fields take the last non-empty value in list order. The list is grouped
                // by registration and then dated, so when several trucks share a label, the last
                // registration group wins.
                var mainReg = labelLoads.Select(l => l.RegNo).LastOrDefault(r => !string.IsNullOrEmpty(r)) ?? "";
                var mainHorse = labelLoads.Select(l => l.HorseFleetNo).LastOrDefault(r => !string.IsNullOrEmpty(r)) ?? "";
                var mainTrailer = labelLoads.Select(l => l.TrailerFleetNo).LastOrDefault(r => !string.IsNullOrEmpty(r)) ?? "";

                var weekMetrics = new List<WeekMetricDto>();

                foreach (var wk in weeks)
                {
                    // Dates are yyyy-MM-dd text, so ordinal comparison is chronological. An empty
                    // date sorts before every cutoff and is counted in every week.
                    var loadsToDate = labelLoads.Where(l => string.Compare(l.LoadedDate, wk.CutoffDate, StringComparison.Ordinal) <= 0).ToList();
                    decimal actRev = Math.Round(loadsToDate.Sum(l => l.CalculatedRevenue), 2);

                    decimal actKm = 0;
                    // Kilometres per registration segment run from the segment's start baseline to
                    // the latest positive offload reading up to the cutoff. Example: start 120,000
                    // and last offload 123,500 give 3,500. A segment with no baseline, or
                    // with no reading above it, adds nothing.
                    foreach (var trailerGroup in loadsToDate.GroupBy(l => ((l.RegNo ?? "").ToUpperInvariant(), l.StartPeriodKilo)))
                    {
                        var lastLoadForReg = trailerGroup.Where(l => l.KiloOffload > 0).OrderBy(l => l.LoadedDate).ThenBy(l => l.ConsignmentNo).LastOrDefault();
                        // Every load in a group shares the key's StartPeriodKilo, so this yields
                        // that baseline, or 0 when it is not positive.
                        decimal startKiloForReg = trailerGroup.OrderBy(l => l.LoadedDate).ThenBy(l => l.ConsignmentNo).Select(l => l.StartPeriodKilo).FirstOrDefault(k => k > 0);
                        if (lastLoadForReg != null && startKiloForReg > 0 && lastLoadForReg.KiloOffload > startKiloForReg)
                        {
                            actKm += (lastLoadForReg.KiloOffload - startKiloForReg);
                        }
                    }
                    actKm = Math.Round(actKm, 0);

                    decimal actTons = Math.Round(loadsToDate.Sum(l => l.Tons), 2);

                    // Scales the actual to date by month length over completed days. Example: R
                    // 100,000 at a day-12 cutoff with serviceDays 2 gives 100,000 / 10 × 31 = R
                    // 310,000 for a 31-day month. With no completed days the actual is used
                    // unchanged.
                    decimal projRev = wk.DaysCompleted > 0 ? Math.Round((actRev / wk.DaysCompleted) * daysInMonth, 2) : actRev;
                    decimal projKm = wk.DaysCompleted > 0 ? Math.Round((actKm / wk.DaysCompleted) * daysInMonth, 0) : actKm;

                    weekMetrics.Add(new WeekMetricDto
                    {
                        WeekNumber = wk.WeekNumber,
                        CutoffDate = wk.CutoffDate,
                        ActualRev = actRev,
                        ActualKm = actKm,
                        ProjectedRev = projRev,
                        ProjectedKm = projKm,
                        LoadCount = loadsToDate.Count,
                        Tons = actTons
                    });
                }

                // RowId replaces spaces with underscores; other characters in labels, such as '/',
                // are kept.
                vehicleRows.Add(new FlashRowDto
                {
                    RowId = $"{sectionKey}_{operationName}_{label}".Replace(" ", "_"),
                    Section = sectionKey,
                    Operation = operationName,
                    VehicleLabel = label,
                    RegNo = mainReg,
                    HorseFleetNo = mainHorse,
                    TrailerFleetNo = mainTrailer,
                    IsSubtotal = false,
                    IsGrandTotal = false,
                    Weeks = weekMetrics
                });
            }

            // The group subtotal is summed from its vehicle rows and flagged as a subtotal, not a
            // grand total.
            var totalRow = BuildTotalRowFromVehicleRows(
                (sectionKey + "_" + operationName + "_TOTAL").Replace(" ", "_"),
                sectionKey, operationName, totalLabel, vehicleRows, weeks, daysInMonth, isGrandTotal: false
            );

            return new FlashSectionGroupDto
            {
                GroupKey = (sectionKey + "_" + operationName).Replace(" ", "_"),
                GroupTitle = groupTitle,
                OperationName = operationName,
                Rows = vehicleRows,
                TotalRow = totalRow
            };
        }

        /// <summary>
        /// Sums the weekly metrics of a set of rows by matching week numbers, then recomputes
        /// projections from the summed actuals. A total's projection can therefore differ by
        /// rounding from the sum of its rows' projections. A row without a given week is skipped
        /// for that week. isGrandTotal sets exactly one of the two flags; registration and fleet
        /// fields stay empty.
        /// </summary>
        private static FlashRowDto BuildTotalRowFromVehicleRows(
            string rowId,
            string section,
            string operation,
            string label,
            List<FlashRowDto> rows,
            List<WeekColumnDto> weeks,
            int daysInMonth,
            bool isGrandTotal)
        {
            var weekTotals = new List<WeekMetricDto>();
            foreach (var wk in weeks)
            {
                var acts = rows.Select(r => r.Weeks.FirstOrDefault(w => w.WeekNumber == wk.WeekNumber)).Where(w => w != null).Cast<WeekMetricDto>().ToList();

                decimal actRev = Math.Round(acts.Sum(c => c.ActualRev), 2);
                decimal actKm = Math.Round(acts.Sum(c => c.ActualKm), 0);
                int lCount = acts.Sum(c => c.LoadCount);
                decimal actTons = Math.Round(acts.Sum(c => c.Tons), 2);

                decimal projRev = wk.DaysCompleted > 0 ? Math.Round((actRev / wk.DaysCompleted) * daysInMonth, 2) : actRev;
                decimal projKm = wk.DaysCompleted > 0 ? Math.Round((actKm / wk.DaysCompleted) * daysInMonth, 0) : actKm;

                weekTotals.Add(new WeekMetricDto
                {
                    WeekNumber = wk.WeekNumber,
                    CutoffDate = wk.CutoffDate,
                    ActualRev = actRev,
                    ActualKm = actKm,
                    ProjectedRev = projRev,
                    ProjectedKm = projKm,
                    LoadCount = lCount,
                    Tons = actTons
                });
            }

            return new FlashRowDto
            {
                RowId = rowId,
                Section = section,
                Operation = operation,
                VehicleLabel = label,
                IsSubtotal = !isGrandTotal,
                IsGrandTotal = isGrandTotal,
                Weeks = weekTotals
            };
        }

        /// <summary>
        /// Materializes the sequence and reuses the row summing, so totals of totals follow the
        /// same rules as section subtotals.
        /// </summary>
        private static FlashRowDto CombineTotalRows(string rowId, string section, string operation, string label, IEnumerable<FlashRowDto> sourceTotals, List<WeekColumnDto> weeks, int daysInMonth, bool isGrandTotal)
        {
            return BuildTotalRowFromVehicleRows(rowId, section, operation, label, sourceTotals.ToList(), weeks, daysInMonth, isGrandTotal);
        }

        /// <summary>
        /// One cutoff column. CutoffDate is yyyy-MM-dd text, compared as a string against the load
        /// dates.
        /// </summary>
        public class WeekColumnDto
        {
            public int WeekNumber { get; set; }
            public string Key { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
            public string SubLabel { get; set; } = string.Empty;
            public string CutoffDate { get; set; } = string.Empty;
            public bool IsSunday { get; set; }
            public bool IsMonthEnd { get; set; }
            public int DaysAvailable { get; set; }
            /// <summary>
            /// Day of month at the cutoff less ServiceDays, floored at 0; every projection divides
            /// by it.
            /// </summary>
            public int DaysCompleted { get; set; }
            public int ServiceDays { get; set; }
            public int DaysElapsed { get; set; }
        }

        /// <summary>
        /// Cumulative figures from the start of the month up to one cutoff.
        /// </summary>
        public class WeekMetricDto
        {
            public int WeekNumber { get; set; }
            public string CutoffDate { get; set; } = string.Empty;
            public decimal ActualRev { get; set; }
            public decimal ActualKm { get; set; }
            public decimal ProjectedRev { get; set; }
            public decimal ProjectedKm { get; set; }
            /// <summary>
            /// Revenue per kilometre, or 0 when there are no kilometres. Example: R 35,000 over
            /// 3,500 km gives 10.00.
            /// </summary>
            public decimal ActualCpk
            {
                get
                {
                    if (ActualKm > 0) return Math.Round(ActualRev / ActualKm, 2);
                    return 0;
                }
            }
            public int LoadCount { get; set; }
            public decimal Tons { get; set; }
        }

        /// <summary>
        /// One report row. Vehicle rows have both flags false, section subtotals set IsSubtotal,
        /// and fleet and combined totals set IsGrandTotal.
        /// </summary>
        public class FlashRowDto
        {
            public string RowId { get; set; } = string.Empty;
            public string Section { get; set; } = string.Empty;
            public string Operation { get; set; } = string.Empty;
            public string VehicleLabel { get; set; } = string.Empty;
            public string RegNo { get; set; } = string.Empty;
            public string HorseFleetNo { get; set; } = string.Empty;
            public string TrailerFleetNo { get; set; } = string.Empty;
            public bool IsSubtotal { get; set; }
            public bool IsGrandTotal { get; set; }
            public List<WeekMetricDto> Weeks { get; set; } = new List<WeekMetricDto>();
        }

        /// <summary>
        /// A section and operation group holding its vehicle rows and their subtotal.
        /// </summary>
        public class FlashSectionGroupDto
        {
            public string GroupKey { get; set; } = string.Empty;
            public string GroupTitle { get; set; } = string.Empty;
            public string OperationName { get; set; } = string.Empty;
            public List<FlashRowDto> Rows { get; set; } = new List<FlashRowDto>();
            public FlashRowDto TotalRow { get; set; } = new FlashRowDto();
        }

        /// <summary>
        /// Per-load detail that is both returned in the response and used as input for every
        /// group's figures; amounts are already rounded.
        /// </summary>
        public class LoadBreakdownDto
        {
            public int ConsignmentNo { get; set; }
            public string LoadedDate { get; set; } = string.Empty;
            public string OffloadDate { get; set; } = string.Empty;
            public string RegNo { get; set; } = string.Empty;
            public string HorseFleetNo { get; set; } = string.Empty;
            public string TrailerRegNo { get; set; } = string.Empty;
            public string TrailerFleetNo { get; set; } = string.Empty;
            public string Section { get; set; } = string.Empty;
            public string Operation { get; set; } = string.Empty;
            public string VehicleLabel { get; set; } = string.Empty;
            public string ContractCode { get; set; } = string.Empty;
            public string CustomerName { get; set; } = string.Empty;
            public string RouteFrom { get; set; } = string.Empty;
            public string RouteTo { get; set; } = string.Empty;
            public string PricingMethod { get; set; } = string.Empty;
            public string PricingFormulaText { get; set; } = string.Empty;
            public decimal Tons { get; set; }
            public int Slots { get; set; }
            public decimal Rate { get; set; }
            public decimal KmPrice { get; set; }
            public decimal KiloReading { get; set; }
            public decimal KiloOffload { get; set; }
            /// <summary>
            /// Baseline of the load's segment. Loads sharing a registration and this value are
            /// summed together for kilometres.
            /// </summary>
            public decimal StartPeriodKilo { get; set; }
            public decimal LoadKm { get; set; }
            public decimal CalculatedRevenue { get; set; }
            /// <summary>
            /// CINVTOTALEXCL when present, else CINVSUBT, else 0.
            /// </summary>
            public decimal CapturedSubTotal { get; set; }
        }

        /// <summary>
        /// Row shape for the load query; property names match the SELECT column aliases so Dapper
        /// can map them.
        /// </summary>
        private class RawLoadRecord
        {
            public int CONSIGNMENTNO { get; set; }
            public DateTime? LOADEDDATE { get; set; }
            public DateTime? OFFLOADDATE { get; set; }
            public string? REGNO { get; set; }
            public string? LOAD_FLEETNO { get; set; }
            public string? SUBCODE { get; set; }
            public string? HORSE_FLEETNO { get; set; }
            public string? HORSE_CRNUMBER { get; set; }
            /// <summary>
            /// The query fills horse group and site from the truck record, falling back to the
            /// load's own values.
            /// </summary>
            public int? HORSE_VEHGROUP { get; set; }
            public int? HORSE_SITES { get; set; }
            /// <summary>
            /// The load's own codes, which the classifier reads apart from the horse's codes.
            /// </summary>
            public int? LOAD_VEHGROUP { get; set; }
            public int? LOAD_SITES { get; set; }
            public string? VEHGROUP_DESC { get; set; }
            public string? SITE_DESC { get; set; }
            public string? TRAILERA { get; set; }
            public string? TRAILER_FLEETNO { get; set; }
            public int? TRAILER_VEHGROUP { get; set; }
            /// <summary>
            /// Registration of the truck's linked trailer chosen in the query; used when the load
            /// names no trailer.
            /// </summary>
            public string? DEFAULT_TRAILER_REG { get; set; }
            public string? DEFAULT_TRAILER_FLEETNO { get; set; }
            public int? DEFAULT_TRAILER_VEHGROUP { get; set; }
            public int? CONTRACTNO { get; set; }
            public string? DEBCODE { get; set; }
            public string? CNAME { get; set; }
            public string? CFROM { get; set; }
            public string? CTO { get; set; }
            public decimal? LOADTONS1 { get; set; }
            public decimal? OFFLOADTONS1 { get; set; }
            public decimal? CINVTONS { get; set; }
            public decimal? CINVRATE { get; set; }
            public decimal? Kmrate { get; set; }
            public decimal? kms { get; set; }
            public decimal? kmstotal { get; set; }
            public decimal? tollfees { get; set; }
            public decimal? KILOREADING { get; set; }
            public decimal? KILOOFFLOAD { get; set; }
            public decimal? TOTALKILO { get; set; }
            public decimal? CINVSUBT { get; set; }
            /// <summary>
            /// Taken as each load's revenue when positive.
            /// </summary>
            public decimal? CINVTOTALEXCL { get; set; }
            public string? CONTRACT_CNAME { get; set; }
            public string? CONTRACT_LOADINGPOINT { get; set; }
            public string? CONTRACT_OFFLOADINGPOINT { get; set; }
            /// <summary>
            /// 'Y' selects straight-rate formula text; the query supplies 'N' when the contract has
            /// no value.
            /// </summary>
            public string? STRATERATE { get; set; }
            public string? INVLOADING { get; set; }
            public string? INVOFFLOADING { get; set; }
            public decimal? AVGTONS { get; set; }
            public int? SLOTS { get; set; }
            public decimal? CONTRACT_DISTANCE { get; set; }
        }
    }
}
