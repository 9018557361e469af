/*
 * Builds a twelve-month series of load, tonnage, revenue, distance and diesel figures ending at a
 * chosen month, plus whole-period totals and best and worst months, and returns them from an HTTP
 * GET endpoint. Three SQL queries run in turn on one connection: monthly load aggregates, monthly
 * diesel aggregates, and raw odometer readings per vehicle from both loads and diesel orders. The
 * two aggregate result sets are keyed by a "yyyy-MM" string that matches each month window's
 * MonthKey, and the odometer rows are grouped by registration. For each window a distance is
 * chosen by kiloMode with fallbacks, and per-kilometre and ratio metrics are derived from it. A
 * second pass over the ordered months adds month-over-month changes before the summary is built
 * from the same list.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelCostVsRevenueController : ControllerBase
    {
        /// <summary>
        /// Returns 400 when the year is outside 2000–2100 or the month is outside 1–12, 500 with
        /// the exception message when anything inside the try block throws, and otherwise 200 with
        /// the period label, normalised scope, kiloMode as given, summary and monthly list.
        /// </summary>
        [HttpGet("12-month-trend")]
        public async Task<IActionResult> Get12MonthTrend(
            [FromQuery] int? endYear,
            [FromQuery] int? endMonth,
            [FromQuery] string fleetScope = "all",
            [FromQuery] string? vehGroup = null,
            [FromQuery] string? site = null,
            [FromQuery] string kiloMode = "odo")
        {
            // Omitted year or month falls back to the server's local current date, so a call with
            // no parameters ends at the current month.
            var now = DateTime.Today;
            int targetYear = endYear ?? now.Year;
            int targetMonth = endMonth ?? now.Month;

            if (targetYear < 2000 || targetYear > 2100)
                return BadRequest("Invalid end year");

            if (targetMonth < 1 || targetMonth > 12)
                return BadRequest("Invalid end month");

            // Null, unknown or differently cased values all end up as "all", which adds no fleet
            // filter; kiloMode gets no such normalisation.
            var scope = (fleetScope ?? "all").Trim().ToLowerInvariant();
            if (scope != "own" && scope != "subs") scope = "all";

            // Both dates are first-of-month, so an end month of March gives a start of April in
            // the previous year, covering exactly twelve months.
            DateTime endDate = new DateTime(targetYear, targetMonth, 1);
            DateTime startDate = endDate.AddMonths(-11);

            var monthWindows = new List<MonthWindow>();
            var iter = startDate;
            // Each window runs from midnight on the 1st to 23:59:59 on the last day, found with
            // DaysInMonth so February and leap years get the right end day; Index counts 1 to 12
            // from the oldest month.
            for (int i = 0; i < 12; i++)
            {
                int y = iter.Year;
                int m = iter.Month;
                int daysInMonth = DateTime.DaysInMonth(y, m);
                monthWindows.Add(new MonthWindow
                {
                    Index = i + 1,
                    Year = y,
                    Month = m,
                    MonthKey = $"{y}-{m:D2}",
                    MonthLabel = iter.ToString("MMM yyyy"),
                    ShortLabel = iter.ToString("MMM ''yy"),
                    StartDate = new DateTime(y, m, 1, 0, 0, 0),
                    EndDate = new DateTime(y, m, daysInMonth, 23, 59, 59)
                });
                iter = iter.AddMonths(1);
            }

            var queryStart = monthWindows[0].StartDate;
            var queryEnd = monthWindows[11].EndDate;
            // One extra month before the first window is read only by the odometer query, so
            // vehicles have a baseline reading before the first month starts.
            var prevStart = queryStart.AddMonths(-1);

            using var connection = _dbConnectionFactory.CreateConnection();
            // The connection is opened only if the factory did not return it open, and the using
            // declaration disposes it when the method exits.
            if (connection.State != ConnectionState.Open) connection.Open();

            try
            {
                // These three base conditions must stay first and in this order, because the
                // odometer query takes only what follows them via Skip(3) to reuse the optional
                // filters with a different date range.
                var conditions = new List<string>
                {
                    "l.CANCEL != 'Y'",
                    "l.LOADEDDATE >= @StartDate",
                    "l.LOADEDDATE <= @EndDate"
                };
                // One parameter object serves all three queries; VehGroup and Site are added only
                // when the matching filter is added, so each query's parameters line up with its
                // SQL.
                var queryParams = new DynamicParameters();
                queryParams.Add("StartDate", queryStart);
                queryParams.Add("EndDate", queryEnd);
                queryParams.Add("PrevStartDate", prevStart);

                if (scope == "own")
                {
                    // Own fleet means a load whose SUBCODE is '999999', null or blank, or whose
                    // registration appears in truckinfo with CRNUMBER '999999'; because of the OR,
                    // a registration match alone is enough.
                    conditions.Add("(l.SUBCODE = '999999' OR l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '' OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))");
                }
                else if (scope == "subs")
                {
                    // Subcontractor scope is the reverse test: a non-blank SUBCODE other than
                    // '999999', or a registration whose truckinfo CRNUMBER is set and not
                    // '999999'.
                    conditions.Add("((l.SUBCODE != '999999' AND l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '') OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER != '999999' AND CRNUMBER IS NOT NULL AND CRNUMBER <> ''))");
                }

                if (!string.IsNullOrWhiteSpace(vehGroup))
                {
                    // A load matches the group either by its own VEHGROUP column or through its
                    // registration's truckinfo row; the value is trimmed before binding.
                    conditions.Add("(l.VEHGROUP = @VehGroup OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE VEHGROUP = @VehGroup))");
                    queryParams.Add("VehGroup", vehGroup.Trim());
                }

                if (!string.IsNullOrWhiteSpace(site))
                {
                    conditions.Add("(l.SITES = @Site OR l.REGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE SITECODE = @Site))");
                    queryParams.Add("Site", site.Trim());
                }

                // CapturedKm prefers the offload odometer minus the start reading when that
                // difference is positive, the start reading is above zero and the gap is under
                // 50000, e.g. 120000 to 120450 gives 450; otherwise it falls back to TOTALKILO,
                // then kmstotal, then kms. CalculatedKm uses the same fallbacks without the
                // odometer step.
                string loadsSql = $@"
                SELECT 
                    YEAR(l.LOADEDDATE) AS Yr,
                    MONTH(l.LOADEDDATE) AS Mo,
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
                WHERE {string.Join(" AND ", conditions)}
                GROUP BY YEAR(l.LOADEDDATE), MONTH(l.LOADEDDATE)";

                // Same layout as the load conditions: the first three are the base filters that
                // Skip(3) drops when the odometer query is built.
                var dieselConditions = new List<string>
                {
                    "d.CANCELORDER != 'Y'",
                    "d.ORDERDATE >= @StartDate",
                    "d.ORDERDATE <= @EndDate"
                };

                if (scope == "own")
                {
                    dieselConditions.Add("(d.SUBCODE = '999999' OR d.SUBCODE IS NULL OR TRIM(d.SUBCODE) = '' OR d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER = '999999'))");
                }
                else if (scope == "subs")
                {
                    dieselConditions.Add("((d.SUBCODE != '999999' AND d.SUBCODE IS NOT NULL AND TRIM(d.SUBCODE) != '') OR d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE CRNUMBER != '999999' AND CRNUMBER IS NOT NULL AND CRNUMBER <> ''))");
                }

                if (!string.IsNullOrWhiteSpace(vehGroup))
                {
                    // Diesel rows are matched to a group or site only through the horse
                    // registration in truckinfo, reusing the @VehGroup and @Site values already
                    // bound for the load query.
                    dieselConditions.Add("d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE VEHGROUP = @VehGroup)");
                }

                if (!string.IsNullOrWhiteSpace(site))
                {
                    dieselConditions.Add("d.HORSEREGNO IN (SELECT REGISTRATIONO FROM truckinfo WHERE SITECODE = @Site)");
                }

                // Invoiced orders contribute invoiced litres and amount; all others contribute the
                // ordered litres and amount.
                string dieselSql = $@"
                SELECT 
                    YEAR(d.ORDERDATE) AS Yr,
                    MONTH(d.ORDERDATE) AS Mo,
                    COUNT(d.ODERNO) AS OrderCount,
                    SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICELITERS ELSE d.ORDERLITER END) AS DieselLiters,
                    SUM(CASE WHEN d.INVOICED = 'Y' THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END) AS DieselCost
                FROM dieseltrans d
                WHERE {string.Join(" AND ", dieselConditions)}
                GROUP BY YEAR(d.ORDERDATE), MONTH(d.ORDERDATE)";

                // Each optional filter is prefixed with " AND " so it can be appended directly
                // after the odometer query's fixed conditions; with no optional filters both
                // strings are empty.
                string loadFilter = string.Concat(conditions.Skip(3).Select(c => " AND " + c));
                string dieselFilter = string.Concat(dieselConditions.Skip(3).Select(c => " AND " + c));
                // Each loads row can give up to two readings, its start and its offload odometer,
                // and each diesel order gives one; all come back as (registration, date, reading)
                // from the month before the first window to the last window's end.
                string odoSql = $@"
                SELECT l.REGNO AS RegNo, l.LOADEDDATE AS TxDate, l.KILOREADING AS Reading
                FROM loadcons l
                WHERE l.CANCEL != 'Y' AND l.LOADEDDATE >= @PrevStartDate AND l.LOADEDDATE <= @EndDate AND l.KILOREADING > 0{loadFilter}
                UNION ALL
                SELECT l.REGNO AS RegNo, l.LOADEDDATE AS TxDate, l.KILOOFFLOAD AS Reading
                FROM loadcons l
                WHERE l.CANCEL != 'Y' AND l.LOADEDDATE >= @PrevStartDate AND l.LOADEDDATE <= @EndDate AND l.KILOOFFLOAD > 0{loadFilter}
                UNION ALL
                SELECT d.HORSEREGNO AS RegNo, d.ORDERDATE AS TxDate, d.ODOREADING AS Reading
                FROM dieseltrans d
                WHERE d.CANCELORDER != 'Y' AND d.ORDERDATE >= @PrevStartDate AND d.ORDERDATE <= @EndDate AND d.ODOREADING > 0{dieselFilter}";

                // The queries are awaited one after another on the same connection, and each
                // result is materialised to a list before the next one starts.
                var loadRows = (await connection.QueryAsync<dynamic>(loadsSql, queryParams)).ToList();
                var dieselRows = (await connection.QueryAsync<dynamic>(dieselSql, queryParams)).ToList();
                var odoRows = (await connection.QueryAsync<dynamic>(odoSql, queryParams)).ToList();

                // Readings are grouped per registration, ignoring case; rows with a blank
                // registration or a non-positive reading are skipped, and a reading too large for
                // Int32 makes Convert throw, ending in the 500 response.
                var reads = new Dictionary<string, List<(DateTime Date, int Reading)>>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in odoRows)
                {
                    string reg = r.RegNo != null ? (string)r.RegNo : "";
                    if (string.IsNullOrWhiteSpace(reg)) continue;
                    DateTime txDate = Convert.ToDateTime(r.TxDate);
                    int reading = Convert.ToInt32(r.Reading);
                    if (reading > 0)
                    {
                        if (!reads.TryGetValue(reg, out var list))
                        {
                            list = new List<(DateTime, int)>();
                            reads[reg] = list;
                        }
                        list.Add((txDate, reading));
                    }
                }

                // The key format matches MonthKey from the window loop, so a month with no load
                // rows is simply absent and reads as zeros below.
                var loadsLookup = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in loadRows)
                {
                    string ym = string.Format("{0}-{1:D2}", Convert.ToInt32(r.Yr), Convert.ToInt32(r.Mo));
                    loadsLookup[ym] = r;
                }

                var dieselLookup = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in dieselRows)
                {
                    string ym = string.Format("{0}-{1:D2}", Convert.ToInt32(r.Yr), Convert.ToInt32(r.Mo));
                    dieselLookup[ym] = r;
                }

                var trendMetrics = new List<MonthTrendMetricDto>();

                foreach (var win in monthWindows)
                {
                    loadsLookup.TryGetValue(win.MonthKey, out var loadData);
                    // Absent months give zero counts and totals, so later divisions are guarded by
                    // their own zero checks.
                    int loadCount = loadData != null ? Convert.ToInt32(loadData.LoadCount) : 0;
                    double totalTons = loadData != null ? Convert.ToDouble(loadData.TotalTons) : 0D;
                    decimal revenue = loadData != null ? Convert.ToDecimal(loadData.Turnover) : decimal.Zero;
                    double capturedKm = loadData != null ? Convert.ToDouble(loadData.CapturedKm) : 0D;
                    double calculatedKm = loadData != null ? Convert.ToDouble(loadData.CalculatedKm) : 0D;

                    dieselLookup.TryGetValue(win.MonthKey, out var dieselLoadData);
                    double dieselLitres = dieselLoadData != null ? Convert.ToDouble(dieselLoadData.DieselLiters) : 0D;
                    decimal dieselCost = dieselLoadData != null ? Convert.ToDecimal(dieselLoadData.DieselCost) : decimal.Zero;

                    double odoKmMonth = 0D;
                    // For each vehicle, distance is the highest reading up to the window end minus
                    // the highest reading before the window start, counted only when positive and
                    // under 40000: 100000 before and 103500 in the month adds 3500. With no
                    // earlier reading, the lowest reading inside the month is the baseline
                    // instead: 50000 and 52000 add 2000. A vehicle with earlier readings that fail
                    // the test adds nothing, and each month rescans every vehicle's full list.
                    foreach (var kvp in reads)
                    {
                        var endReads = kvp.Value.Where(r => r.Date <= win.EndDate).Select(r => r.Reading).ToList();
                        int maxEnd = endReads.Count > 0 ? endReads.Max() : 0;

                        var startReads = kvp.Value.Where(r => r.Date < win.StartDate).Select(r => r.Reading).ToList();
                        int maxStart = startReads.Count > 0 ? startReads.Max() : 0;

                        if (maxEnd > 0 && maxStart > 0 && maxEnd > maxStart && (maxEnd - maxStart) < 40000)
                        {
                            odoKmMonth += (maxEnd - maxStart);
                        }
                        else if (maxEnd > 0 && maxStart == 0)
                        {
                            var withinReads = kvp.Value.Where(r => r.Date >= win.StartDate && r.Date <= win.EndDate).Select(r => r.Reading).ToList();
                            int minWithin = withinReads.Count > 0 ? withinReads.Min() : 0;
                            if (minWithin > 0 && maxEnd > minWithin && (maxEnd - minWithin) < 40000)
                            {
                                odoKmMonth += (maxEnd - minWithin);
                            }
                        }
                    }

                    double totalKm = 0D;
                    // The comparison is case-sensitive: "captured" falls back to calculated then
                    // odometer, "calculated" to captured then odometer, and any other value,
                    // including the default "odo", uses odometer, then captured, then calculated,
                    // taking the first that is above zero.
                    if (kiloMode == "captured")
                    {
                        totalKm = capturedKm > 0 ? capturedKm : (calculatedKm > 0 ? calculatedKm : odoKmMonth);
                    }
                    else if (kiloMode == "calculated")
                    {
                        totalKm = calculatedKm > 0 ? calculatedKm : (capturedKm > 0 ? capturedKm : odoKmMonth);
                    }
                    else
                    {
                        totalKm = odoKmMonth > 0 ? odoKmMonth : (capturedKm > 0 ? capturedKm : calculatedKm);
                    }

                    // Average payload is tonnage per load, e.g. 560 tons over 20 loads gives
                    // 28.00.
                    double avgPayload = loadCount > 0 ? System.Math.Round(totalTons / loadCount, 2) : 0D;

                    // Cost and revenue per km are each rounded to two places before subtraction,
                    // so the net margin is the difference of the rounded values; 5000 cost over
                    // 2000 km gives 2.50.
                    decimal dieselCpk = totalKm > 0 ? System.Math.Round(dieselCost / (decimal)totalKm, 2) : decimal.Zero;
                    decimal rpk = totalKm > 0 ? System.Math.Round(revenue / (decimal)totalKm, 2) : decimal.Zero;
                    decimal netMarginKm = rpk - dieselCpk;
                    // Fuel ratio is diesel cost as a percentage of revenue: 30000 over 100000
                    // gives 30.00; months with no revenue get 0.
                    double fuelRatio = revenue > decimal.Zero ? System.Math.Round((double)(dieselCost / revenue) * 100D, 2) : 0D;
                    
                    decimal fuelContrib = revenue - dieselCost;

                    // Divides revenue by tons multiplied by km, kept to four places because the
                    // result is small: 10000 over 100 tons times 500 km gives 0.2000.
                    decimal revPerTonKm = totalTons > 0D && totalKm > 0D ? System.Math.Round(revenue / (decimal)(totalTons * totalKm), 4) : decimal.Zero;
                    // For example, 900 litres over 3000 km gives 30.00 litres per 100 km.
                    double litresPer100Km = totalKm > 0D ? System.Math.Round((dieselLitres / totalKm) * 100D, 2) : 0D;

                    // Totals are rounded here, and the month-over-month pass and the summary work
                    // from these rounded values, not the raw sums.
                    var dto = new MonthTrendMetricDto
                    {
                        Index = win.Index,
                        Year = win.Year,
                        Month = win.Month,
                        MonthKey = win.MonthKey,
                        MonthLabel = win.MonthLabel,
                        ShortLabel = win.ShortLabel,
                        LoadCount = loadCount,
                        TotalTonnage = System.Math.Round(totalTons, 2),
                        AvgPayload = avgPayload,
                        TotalKm = System.Math.Round(totalKm, 1),
                        CapturedKm = System.Math.Round(capturedKm, 1),
                        CalculatedKm = System.Math.Round(calculatedKm, 1),
                        OdoKm = System.Math.Round(odoKmMonth, 1),
                        
                        GrossRevenue = System.Math.Round(revenue, 2),
                        DieselLitres = System.Math.Round(dieselLitres, 1),
                        DieselCost = System.Math.Round(dieselCost, 2),
                        FuelContribution = System.Math.Round(fuelContrib, 2),

                        DieselCpk = dieselCpk,
                        Rpk = rpk,
                        NetMarginKm = netMarginKm,
                        FuelRatio = fuelRatio,
                        RevPerTonKm = revPerTonKm,
                        LitresPer100Km = litresPer100Km
                    };

                    trendMetrics.Add(dto);
                }

                // Compute Month-over-Month (MoM) analytical trend percentages
                for (int i = 1; i < trendMetrics.Count; i++)
                {
                    // The first month has no predecessor, and any change whose previous value is
                    // zero is also left unset, so those fields keep the DTO's default.
                    var prev = trendMetrics[i - 1];
                    var curr = trendMetrics[i];

                    if (prev.GrossRevenue > decimal.Zero)
                        curr.MomRevenueChange = System.Math.Round((double)((curr.GrossRevenue - prev.GrossRevenue) / prev.GrossRevenue) * 100D, 1);

                    if (prev.DieselCost > decimal.Zero)
                        curr.MomDieselCostChange = System.Math.Round((double)((curr.DieselCost - prev.DieselCost) / prev.DieselCost) * 100D, 1);

                    if (prev.DieselCpk > decimal.Zero)
                        curr.MomDieselCpkChange = System.Math.Round((double)((curr.DieselCpk - prev.DieselCpk) / prev.DieselCpk) * 100D, 1);

                    if (prev.Rpk > decimal.Zero)
                        curr.MomRpkChange = System.Math.Round((double)((curr.Rpk - prev.Rpk) / prev.Rpk) * 100D, 1);

                    // Fuel ratio change is a difference in percentage points, not a relative
                    // change: 30.0 to 33.0 gives 3.0.
                    if (prev.FuelRatio > 0D)
                        curr.MomFuelRatioChange = System.Math.Round(curr.FuelRatio - prev.FuelRatio, 1);

                    if (prev.AvgPayload > 0D)
                        curr.MomPayloadChange = System.Math.Round((curr.AvgPayload - prev.AvgPayload) / prev.AvgPayload * 100D, 1);

                    if (prev.TotalTonnage > 0D)
                        curr.MomTonnageChange = System.Math.Round((curr.TotalTonnage - prev.TotalTonnage) / prev.TotalTonnage * 100D, 1);

                    // The cast to double before dividing avoids integer division: 40 loads to 50
                    // gives 25.0.
                    if (prev.LoadCount > 0)
                        curr.MomLoadCountChange = System.Math.Round((double)(curr.LoadCount - prev.LoadCount) / prev.LoadCount * 100D, 1);
                }

                // Compile summary totals and insight extremes
                decimal grandRevenue = trendMetrics.Sum(m => m.GrossRevenue);
                // Grand totals add the rounded monthly values, so grand km is a sum of one-decimal
                // figures.
                decimal grandFuelCost = trendMetrics.Sum(m => m.DieselCost);
                double grandTonnage = trendMetrics.Sum(m => m.TotalTonnage);
                int grandLoadCount = trendMetrics.Sum(m => m.LoadCount);
                double grandKm = trendMetrics.Sum(m => m.TotalKm);
                double grandLitres = trendMetrics.Sum(m => m.DieselLitres);

                // Extremes come from months that have both revenue and diesel cost, falling back
                // to months with either; if neither exists, the lookups below give null and the
                // summary shows "-" and zero.
                var validFuelRatioMonths = trendMetrics.Where(m => m.GrossRevenue > decimal.Zero && m.DieselCost > decimal.Zero).ToList();
                if (validFuelRatioMonths.Count == 0)
                {
                    validFuelRatioMonths = trendMetrics.Where(m => m.GrossRevenue > decimal.Zero || m.DieselCost > decimal.Zero).ToList();
                }

                // LINQ ordering is stable, so among months with equal values the earliest month in
                // the list is picked.
                var maxFuelRatioMonth = validFuelRatioMonths.OrderByDescending(m => m.FuelRatio).FirstOrDefault();
                var minFuelRatioMonth = validFuelRatioMonths.OrderBy(m => m.FuelRatio).FirstOrDefault();

                var maxMarginMonth = validFuelRatioMonths.OrderByDescending(m => m.NetMarginKm).FirstOrDefault();
                var minMarginMonth = validFuelRatioMonths.OrderBy(m => m.NetMarginKm).FirstOrDefault();

                var validPayloadMonths = trendMetrics.Where(m => m.LoadCount > 0 && m.AvgPayload > 0D).ToList();
                // Payload extremes use months with loads, falling back to the fuel-ratio set only
                // when no month has loads.
                var maxPayloadMonth = (validPayloadMonths.Count > 0 ? validPayloadMonths : validFuelRatioMonths).OrderByDescending(m => m.AvgPayload).FirstOrDefault();
                var minPayloadMonth = (validPayloadMonths.Count > 0 ? validPayloadMonths : validFuelRatioMonths).OrderBy(m => m.AvgPayload).FirstOrDefault();

                // Summary averages are ratios of the grand totals, not means of the monthly
                // ratios: 12000 cost over 4000 km across the year gives 3.00 however the months
                // differ.
                var summary = new TrendSummaryDto
                {
                    TotalRevenue = grandRevenue,
                    TotalDieselCost = grandFuelCost,
                    TotalFuelContribution = grandRevenue - grandFuelCost,
                    TotalTonnage = System.Math.Round(grandTonnage, 2),
                    TotalLoads = grandLoadCount,
                    TotalKm = System.Math.Round(grandKm, 1),
                    TotalLitres = System.Math.Round(grandLitres, 1),

                    AvgDieselCpk = grandKm > 0D ? System.Math.Round(grandFuelCost / (decimal)grandKm, 2) : decimal.Zero,
                    AvgRpk = grandKm > 0D ? System.Math.Round(grandRevenue / (decimal)grandKm, 2) : decimal.Zero,
                    AvgNetMarginKm = grandKm > 0D ? System.Math.Round((grandRevenue - grandFuelCost) / (decimal)grandKm, 2) : decimal.Zero,
                    AvgFuelRatio = grandRevenue > decimal.Zero ? System.Math.Round((double)(grandFuelCost / grandRevenue) * 100D, 2) : 0D,
                    AvgPayload = grandLoadCount > 0 ? System.Math.Round(grandTonnage / grandLoadCount, 2) : 0D,
                    AvgRevPerTonKm = grandTonnage > 0D && grandKm > 0D ? System.Math.Round(grandRevenue / (decimal)(grandTonnage * grandKm), 4) : decimal.Zero,
                    AvgLitresPer100Km = grandKm > 0D ? System.Math.Round((grandLitres / grandKm) * 100D, 2) : 0D,

                    HighestFuelRatioMonth = maxFuelRatioMonth?.MonthLabel ?? "-",
                    HighestFuelRatioVal = maxFuelRatioMonth?.FuelRatio ?? 0D,
                    
                    LowestFuelRatioMonth = minFuelRatioMonth?.MonthLabel ?? "-",
                    LowestFuelRatioVal = minFuelRatioMonth?.FuelRatio ?? 0D,

                    HighestMarginMonth = maxMarginMonth?.MonthLabel ?? "-",
                    HighestMarginVal = maxMarginMonth?.NetMarginKm ?? decimal.Zero,

                    LowestMarginMonth = minMarginMonth?.MonthLabel ?? "-",
                    LowestMarginVal = minMarginMonth?.NetMarginKm ?? decimal.Zero,

                    HighestPayloadMonth = maxPayloadMonth?.MonthLabel ?? "-",
                    HighestPayloadVal = maxPayloadMonth?.AvgPayload ?? 0D,

                    LowestPayloadMonth = minPayloadMonth?.MonthLabel ?? "-",
                    LowestPayloadVal = minPayloadMonth?.AvgPayload ?? 0D
                };

                // The period label joins the first and last window labels, e.g. "Apr 2023 - Mar
                // 2024".
                return Ok(new
                {
                    period = monthWindows[0].MonthLabel + " - " + monthWindows[11].MonthLabel,
                    scope = scope,
                    kiloMode = kiloMode,
                    summary = summary,
                    monthlyTrend = trendMetrics
                });
            }
            catch (Exception ex)
            {
                // Only failures raised inside the try block reach this handler; creating or
                // opening the connection happens before it, so errors there are not turned into
                // this response.
                return StatusCode(500, new { message = "Failed to calculate 12-month fuel vs revenue trend: " + ex.Message });
            }
        }
    }
}
