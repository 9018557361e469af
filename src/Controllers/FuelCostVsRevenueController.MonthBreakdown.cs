/*
 * Builds a per-vehicle fuel cost versus revenue breakdown for one calendar month. It validates the
 * year and month, then runs four queries on one connection: truck master data, load aggregates,
 * diesel aggregates, and odometer readings that start at the beginning of the previous month. The
 * results are merged by registration number, ignoring case. For each registration found in loads
 * or diesel, it picks a kilometre figure by the requested mode and derives per-km and ratio
 * figures. Rows are returned sorted by gross revenue, highest first, and errors after the truck
 * lookup become a 500 response.
 */
using Microsoft.AspNetCore.Mvc;
using System.Data;
using Dapper;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Linq;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelCostVsRevenueController : ControllerBase
    {
        /// <summary>
        /// Query values drive every filter below; fleetScope and kiloMode fall back to defaults,
        /// and blank vehGroup or site adds no filter.
        /// </summary>
        [HttpGet("month-breakdown")]
        public async Task<IActionResult> GetMonthBreakdown(
            [FromQuery] int year,
            [FromQuery] int month,
            [FromQuery] string fleetScope = "all",
            [FromQuery] string? vehGroup = null,
            [FromQuery] string? site = null,
            [FromQuery] string kiloMode = "odo")
        {
            // These range checks also ensure the DateTime constructors below cannot throw for an
            // out-of-range month.
            if (year < 2000 || year > 2100) return BadRequest("Invalid year");
            if (month < 1 || month > 12) return BadRequest("Invalid month");

            var startDt = new DateTime(year, month, 1, 0, 0, 0);
            // The end is 23:59:59 on the last day of the month; for year=2024, month=2 DaysInMonth
            // gives 29, so EndDate is 29 Feb 23:59:59.
            var endDt = new DateTime(year, month, DateTime.DaysInMonth(year, month), 23, 59, 59);
            // Only the odometer query uses this, so a reading from before the month can serve as
            // the opening value; for month=1 it falls back to 1 December of the prior year.
            var prevMonthStart = startDt.AddMonths(-1);

            var scope = (fleetScope ?? "all").Trim().ToLowerInvariant();
            // Null, unknown or differently spelled values all become "all", which adds no fleet
            // filter to either the load or the diesel query.
            if (scope != "own" && scope != "subs") scope = "all";

            using var connection = _dbConnectionFactory.CreateConnection();
            // The factory's connection may already be open, so Open is called only when needed.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // One parameter set is shared by the load, diesel and odometer queries; VehGroup and
            // Site are added only under the same conditions that add the filters referencing them.
            var queryParams = new DynamicParameters();
            queryParams.Add("StartDate", startDt);
            queryParams.Add("EndDate", endDt);
            queryParams.Add("PrevStartDate", prevMonthStart);

            // 1. Fetch trucks dictionary
            var trucksSql = @"
                SELECT 
                    t.REGISTRATIONO AS RegNo,
                    COALESCE(t.FLEETNO, '') AS FleetNo,
                    COALESCE(vg.DESCRIPTION, 'General / Fleet') AS VehGroupName,
                    COALESCE(t.CRNUMBER, '999999') AS CrNumber
                FROM truckinfo t
                LEFT JOIN vehgroups vg ON t.VEHGROUP = vg.CODE
                WHERE t.REGISTRATIONO IS NOT NULL AND t.REGISTRATIONO <> ''";

            // This query takes no parameters and ignores the month, scope, group and site, so
            // every registered truck is loaded.
            var trucksRows = (await connection.QueryAsync<dynamic>(trucksSql)).ToList();
            var truckDict = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in trucksRows)
            {
                string reg = (string)r.RegNo;
                // When the same registration appears more than once, the first row wins; the
                // dictionary ignores case, so "abc123" and "ABC123" count as one truck.
                if (!string.IsNullOrWhiteSpace(reg) && !truckDict.ContainsKey(reg))
                {
                    truckDict[reg] = r;
                }
            }

            // 2. Fetch aggregated loadcons (tons, turnover, km)
            var loadFilters = new List<string>
            {
                "l.CANCEL != 'Y'",
                "l.LOADEDDATE >= @StartDate AND l.LOADEDDATE <= @EndDate"
            };

            if (scope == "own")
            {
                // Own fleet means the load's sub code is 999999, null or blank, or the load's
                // registration belongs to a truck whose CRNUMBER is 999999.
                loadFilters.Add("(l.SUBCODE = '999999' OR l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '' OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))");
            }
            else if (scope == "subs")
            {
                // Subcontractor scope takes loads with a real sub code, or loads whose truck has a
                // non-blank CRNUMBER other than 999999.
                loadFilters.Add("((l.SUBCODE != '999999' AND l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '') OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER != '999999' AND CRNUMBER IS NOT NULL AND CRNUMBER <> ''))");
            }

            if (!string.IsNullOrWhiteSpace(vehGroup))
            {
                // A load matches if its own group equals the value, or if its truck's current
                // group in truckinfo does.
                loadFilters.Add("(l.VEHGROUP = @VehGroup OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE VEHGROUP = @VehGroup))");
                queryParams.Add("VehGroup", vehGroup.Trim());
            }
            if (!string.IsNullOrWhiteSpace(site))
            {
                loadFilters.Add("(l.SITES = @Site OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE SITECODE = @Site))");
                queryParams.Add("Site", site.Trim());
            }

            // Only the fixed filter strings are interpolated into the SQL; the dates, group and
            // site are passed as parameters. CapturedKm uses the load's offload minus start
            // reading when that difference is positive and under 50000, and otherwise falls back
            // through TOTALKILO, kmstotal and kms; CalculatedKm skips the reading difference. For
            // example, readings of 120000 and 120450 give 450.
            var loadSql = $@"
                SELECT 
                    TRIM(l.REGNO) AS RegNo,
                    COALESCE(TRIM(l.FLEETNO), '') AS FleetNo,
                    COUNT(l.LOADCONNO) AS LoadCount,
                    SUM(COALESCE(l.CINVTONS, 0)) AS TotalTons,
                    SUM(COALESCE(l.CINVSUBT, 0)) AS Turnover,
                    SUM(CASE 
                        WHEN l.KILOOFFLOAD > l.KILOREADING AND l.KILOREADING > 0 AND (l.KILOOFFLOAD - l.KILOREADING) < 50000 THEN (l.KILOOFFLOAD - l.KILOREADING) 
                        WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                        WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                        WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                        ELSE 0 
                    END) AS CapturedKm,
                    SUM(CASE 
                        WHEN COALESCE(l.TOTALKILO, 0) > 0 THEN l.TOTALKILO
                        WHEN COALESCE(l.kmstotal, 0) > 0 THEN l.kmstotal
                        WHEN COALESCE(l.kms, 0) > 0 THEN l.kms
                        ELSE 0 
                    END) AS CalculatedKm
                FROM loadcons l
                WHERE {string.Join(" AND ", loadFilters)}
                GROUP BY TRIM(l.REGNO), COALESCE(TRIM(l.FLEETNO), '')";

            try
            {
                // Grouping by registration and fleet number can return several rows for one
                // registration; loadByReg merges them later.
                var loadRows = (await connection.QueryAsync<dynamic>(loadSql, queryParams)).ToList();

                // 3. Fetch aggregated dieseltrans (diesel cost, liters)
                var dieselFilters = new List<string>
                {
                    "d.CANCELORDER != 'Y'",
                    "d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate"
                };

                // These mirror the load scope filters, but they match on HORSEREGNO.
                if (scope == "own")
                {
                    dieselFilters.Add("(d.SUBCODE = '999999' OR d.SUBCODE IS NULL OR TRIM(d.SUBCODE) = '' OR d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))");
                }
                else if (scope == "subs")
                {
                    dieselFilters.Add("((d.SUBCODE != '999999' AND d.SUBCODE IS NOT NULL AND TRIM(d.SUBCODE) != '') OR d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER != '999999' AND CRNUMBER IS NOT NULL AND CRNUMBER <> ''))");
                }
                // Diesel rows have no group or site columns here, so both filters go only through
                // the truck's truckinfo record.
                if (!string.IsNullOrWhiteSpace(vehGroup)) dieselFilters.Add("d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE VEHGROUP = @VehGroup)");
                if (!string.IsNullOrWhiteSpace(site)) dieselFilters.Add("d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE SITECODE = @Site)");

                // An invoiced order uses the invoiced litres and amount; otherwise the ordered
                // litres and amount are used.
                var dieselSql = $@"
                SELECT 
                    TRIM(d.HORSEREGNO) AS RegNo,
                    COALESCE(TRIM(d.FLEETNO), '') AS FleetNo,
                    COUNT(d.ODERNO) AS OrderCount,
                    SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END) AS DieselLiters,
                    SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END) AS DieselCost
                FROM dieseltrans d
                WHERE {string.Join(" AND ", dieselFilters)}
                GROUP BY TRIM(d.HORSEREGNO), COALESCE(TRIM(d.FLEETNO), '')";

                var dieselRows = (await connection.QueryAsync<dynamic>(dieselSql, queryParams)).ToList();

                // 4. Fetch vehicle odometer readings
                var odoSql = @"
                SELECT REGNO AS RegNo, LOADEDDATE AS TxDate, KILOREADING AS Reading
                FROM loadcons
                WHERE CANCEL != 'Y' AND LOADEDDATE >= @PrevStartDate AND LOADEDDATE <= @EndDate AND KILOREADING > 0
                UNION ALL
                SELECT REGNO AS RegNo, LOADEDDATE AS TxDate, KILOOFFLOAD AS Reading
                FROM loadcons
                WHERE CANCEL != 'Y' AND LOADEDDATE >= @PrevStartDate AND LOADEDDATE <= @EndDate AND KILOOFFLOAD > 0
                UNION ALL
                SELECT HORSEREGNO AS RegNo, ORDERDATE AS TxDate, ODOREADING AS Reading
                FROM dieseltrans
                WHERE CANCELORDER != 'Y' AND ORDERDATE >= @PrevStartDate AND ORDERDATE <= @EndDate AND ODOREADING > 0";

                // Readings come from load start odometers, load offload odometers and diesel order
                // odometers, from the previous month's start to this month's end. No scope, group
                // or site filter applies, but only registrations already selected by the load and
                // diesel queries are looked up.
                var odoRows = (await connection.QueryAsync<dynamic>(odoSql, queryParams)).ToList();

                var odoByReg = new Dictionary<string, List<(DateTime TxDate, int Reading)>>(StringComparer.OrdinalIgnoreCase);
                foreach (var o in odoRows)
                {
                    string reg = (string)o.RegNo;
                    if (!string.IsNullOrWhiteSpace(reg))
                    {
                        DateTime txDate = Convert.ToDateTime(o.TxDate);
                        int reading = Convert.ToInt32(o.Reading);
                        // Only positive readings are kept, so a zero later in the code always
                        // means that no reading was found.
                        if (reading > 0)
                        {
                            if (!odoByReg.TryGetValue(reg, out var list))
                            {
                                list = new List<(DateTime, int)>();
                                odoByReg[reg] = list;
                            }
                            list.Add((txDate, reading));
                        }
                    }
                }

                // Rows that were split by fleet number are summed back into one entry per
                // registration; the fleet number is taken from whichever row comes first.
                var loadByReg = loadRows
                    .GroupBy(l => (string)l.RegNo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => (dynamic)new
                    {
                        FleetNo = (string)g.First().FleetNo,
                        LoadCount = g.Sum(x => (int)Convert.ToInt32(x.LoadCount)),
                        TotalTons = g.Sum(x => (double)Convert.ToDouble(x.TotalTons)),
                        Turnover = g.Sum(x => (decimal)Convert.ToDecimal(x.Turnover)),
                        CapturedKm = g.Sum(x => (double)Convert.ToDouble(x.CapturedKm)),
                        CalculatedKm = g.Sum(x => (double)Convert.ToDouble(x.CalculatedKm))
                    }, StringComparer.OrdinalIgnoreCase);

                // Works the same way for diesel rows; a registration without fuel orders in the
                // month has no entry.
                var dieselByReg = dieselRows
                    .GroupBy(d => (string)d.RegNo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => (dynamic)new
                    {
                        FleetNo = (string)g.First().FleetNo,
                        OrderCount = g.Sum(x => (int)Convert.ToInt32(x.OrderCount)),
                        DieselLiters = g.Sum(x => (double)Convert.ToDouble(x.DieselLiters)),
                        DieselCost = g.Sum(x => (decimal)Convert.ToDecimal(x.DieselCost))
                    }, StringComparer.OrdinalIgnoreCase);

                // Only registrations with loads or diesel in the filtered month are reported;
                // trucks with no activity are left out.
                var regs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var k in loadByReg.Keys) if (!string.IsNullOrWhiteSpace(k)) regs.Add(k);
                foreach (var k in dieselByReg.Keys) if (!string.IsNullOrWhiteSpace(k)) regs.Add(k);

                var result = new List<MonthVehicleBreakdownDto>();

                foreach (var reg in regs)
                {
                    loadByReg.TryGetValue(reg, out var ld);
                    dieselByReg.TryGetValue(reg, out var dl);
                    truckDict.TryGetValue(reg, out var truck);

                    // A fleet number from truckinfo is preferred. Because that query coalesces
                    // FLEETNO to '', a known truck with no fleet number yields '' rather than
                    // falling through to the load, diesel or registration value.
                    string rawFleet = truck?.FleetNo ?? ld?.FleetNo ?? dl?.FleetNo ?? reg;
                    string fleetNo = rawFleet;
                    string rawVeh = truck?.VehGroupName ?? "General / Fleet";
                    string vehGroupNameStr = rawVeh;
                    string rawCr = truck?.CrNumber ?? "999999";
                    string crNum = rawCr;
                    // Registrations missing from truckinfo default to "999999" and are therefore
                    // shown as own fleet.
                    bool isOwnFleet = crNum == "999999" || string.IsNullOrWhiteSpace(crNum);

                    int loadCount = ld != null ? Convert.ToInt32(ld.LoadCount) : 0;
                    double tons = ld != null ? Convert.ToDouble(ld.TotalTons) : 0.0;
                    decimal turnover = ld != null ? Convert.ToDecimal(ld.Turnover) : 0m;
                    double capKm = ld != null ? Convert.ToDouble(ld.CapturedKm) : 0.0;
                    double calcKm = ld != null ? Convert.ToDouble(ld.CalculatedKm) : 0.0;

                    decimal dieselCost = dl != null ? Convert.ToDecimal(dl.DieselCost) : 0m;
                    double dieselLiters = dl != null ? Convert.ToDouble(dl.DieselLiters) : 0.0;

                    double odoKm = 0.0;
                    if (odoByReg.TryGetValue(reg, out var readings))
                    {
                        // The closing reading is the highest one up to month end, and it may come
                        // from the previous month. The opening reading is the highest one before
                        // the 1st.
                        var endDayReadings = readings.Where(r => r.TxDate <= endDt).Select(r => r.Reading).ToList();
                        int endDayMax = endDayReadings.Count > 0 ? endDayReadings.Max() : 0;

                        var startDayReadings = readings.Where(r => r.TxDate < startDt).Select(r => r.Reading).ToList();
                        int startDayMax = startDayReadings.Count > 0 ? startDayReadings.Max() : 0;

                        // For example, 150000 before the month and 154200 by month end give 4200
                        // km. A gap of 40000 or more, or a closing reading that is not above the
                        // opening one, leaves odoKm at 0.
                        if (endDayMax > 0 && startDayMax > 0 && endDayMax > startDayMax && (endDayMax - startDayMax) < 40000)
                        {
                            odoKm = endDayMax - startDayMax;
                        }
                        else if (endDayMax > 0 && startDayMax == 0)
                        {
                            // With no reading before the month, the span runs from the lowest
                            // in-month reading to the highest; 80000 and 82500 give 2500.
                            var inMonthReadings = readings.Where(r => r.TxDate >= startDt && r.TxDate <= endDt).Select(r => r.Reading).ToList();
                            int minInMonth = inMonthReadings.Count > 0 ? inMonthReadings.Min() : 0;
                            if (minInMonth > 0 && endDayMax > minInMonth && (endDayMax - minInMonth) < 40000)
                            {
                                odoKm = endDayMax - minInMonth;
                            }
                        }
                    }

                    // Kilometer display selection mode
                    double final_km = 0;
                    // The comparison is case-sensitive. "captured" and "calculated" choose their
                    // own figure first, and any other value uses the odometer first; each then
                    // falls back to the next positive figure.
                    if (kiloMode == "captured")
                    {
                        final_km = capKm > 0 ? capKm : (calcKm > 0 ? calcKm : odoKm);
                    }
                    else if (kiloMode == "calculated")
                    {
                        final_km = calcKm > 0 ? calcKm : (capKm > 0 ? capKm : odoKm);
                    }
                    else
                    {
                        final_km = odoKm > 0 ? odoKm : (capKm > 0 ? capKm : calcKm);
                    }

                    // A zero distance gives zero rates instead of dividing by zero. For example, a
                    // diesel cost of 9000 over 4500 km gives 2.00 per km.
                    decimal dieselCpk = final_km > 0 ? Math.Round(dieselCost / (decimal)final_km, 2) : 0;
                    decimal rpk = final_km > 0 ? Math.Round(turnover / (decimal)final_km, 2) : 0;
                    // This is diesel cost as a percentage of turnover: 9000 against 30000 gives
                    // 30.00.
                    double ratio = turnover > 0 ? Math.Round((double)(dieselCost / turnover) * 100.0, 2) : 0.0;
                    // For example, 1500 litres over 4500 km gives 33.33 litres per 100 km.
                    double litresPer100 = final_km > 0 ? Math.Round(((double)dieselLiters / (double)final_km) * 100.0, 2) : 0.0;

                    // NetMarginKm is the difference of the two already-rounded rates, and
                    // AvgPayload divides tonnage by load count, or is zero when there are no
                    // loads.
                    result.Add(new MonthVehicleBreakdownDto
                    {
                        RegNo = reg,
                        FleetNo = fleetNo,
                        VehGroup = vehGroupNameStr,
                        IsOwnFleet = isOwnFleet,
                        LoadCount = loadCount,
                        Tonnage = Math.Round(tons, 2),
                        AvgPayload = loadCount > 0 ? Math.Round(tons / loadCount, 2) : 0.0,
                        Kilometers = Math.Round(final_km, 1),
                        GrossRevenue = Math.Round(turnover, 2),
                        DieselLitres = Math.Round(dieselLiters, 1),
                        DieselCost = Math.Round(dieselCost, 2),
                        FuelContribution = Math.Round(turnover - dieselCost, 2),
                        DieselCpk = dieselCpk,
                        Rpk = rpk,
                        NetMarginKm = rpk - dieselCpk,
                        FuelRatio = ratio,
                        LitresPer100Km = litresPer100
                    });
                }

                // The month name is formatted with the current culture, for example "February
                // 2024".
                return Ok(new
                {
                    year,
                    month,
                    monthName = startDt.ToString("MMMM yyyy"),
                    vehicles = result.OrderByDescending(v => v.GrossRevenue).ToList()
                });
            }
            catch (Exception ex)
            {
                // The exception text is returned to the caller, wrapped in a fixed message.
                return StatusCode(500, new { message = "Failed to fetch month vehicle breakdown: " + ex.Message });
            }
        }
    }
}
