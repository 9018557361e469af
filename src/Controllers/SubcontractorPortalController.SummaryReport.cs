/*
 * Builds a per-vehicle and grand-total financial summary for one subcontractor code, served as a
 * GET endpoint. After checking the code and access through IsAuthorizedForSubCodeAsync, it reads
 * the company details. It then runs three grouped queries over loads, diesel orders and washbay
 * orders, each keyed by trimmed, upper-cased registration number. The three result sets are merged
 * on the union of their registration numbers, and each vehicle's figures are derived and added to
 * running totals. The response carries the company details, the date range used, the vehicle rows
 * and the totals, and all three queries share one optional date filter and one parameter object.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Claims;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorPortalController : ControllerBase
    {
        [HttpGet("portal/summary-report")]
        public async Task<IActionResult> GetSummaryReport([FromQuery] string subCode, [FromQuery] string startDate = null, [FromQuery] string endDate = null)
        {
            // A missing or blank code is rejected before any connection is created.
            if (string.IsNullOrWhiteSpace(subCode))
                return BadRequest(new { error = "SubCode is required." });

            // One connection serves the authorization check and all four queries; the using
            // declaration disposes it when the action returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            // 🔐 Authorization check
            bool authorized = await IsAuthorizedForSubCodeAsync(connection, subCode);
            // Forbid is returned before any company or transaction data is read.
            if (!authorized)
                return Forbid();

            // 1. Get Company Details
            var company = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT 
                    CRNUMBER AS SubCode,
                    CRNAME AS CompanyName,
                    CRE_REG_NO AS RegNo,
                    CRE_VAT_NO AS VatNo
                FROM subgeneralinfo
                WHERE CRNUMBER = @SubCode
                LIMIT 1", new { SubCode = subCode });

            // When no subgeneralinfo row matches, the subcontractor code itself is reported as the
            // company name, and RegNo and VatNo become empty strings in the response.
            string companyName = company?.CompanyName ?? subCode;

            // Either bound set to "all", in any letter case, turns off date filtering, even if the
            // other bound is a valid date.
            bool isAllDates = string.Equals(startDate, "all", StringComparison.OrdinalIgnoreCase) || 
                              string.Equals(endDate, "all", StringComparison.OrdinalIgnoreCase);

            // 2. Parse Dates
            DateTime parsedStart = DateTime.MinValue;
            // These extremes remain when no filter applies; the clauses then stay empty, so the
            // date parameters are sent but not referenced by any query.
            DateTime parsedEnd = DateTime.MaxValue;

            // Empty clauses leave every query unfiltered by date, which is also the outcome when
            // startDate is missing or fails to parse.
            string dateClause = "";
            string dieselDateClause = "";
            string washbayDateClause = "";

            // Filtering depends only on startDate parsing; a bad endDate alone does not stop it
            // but falls back to the default end below.
            if (!isAllDates && !string.IsNullOrWhiteSpace(startDate) && DateTime.TryParse(startDate, out var start))
            {
                parsedStart = start.Date;
                // Without a usable endDate the range runs one month less a day from the start: a
                // start on the 1st ends on the last day of that month, and a start on the 15th
                // ends on the 14th of the next month. Both bounds are truncated to midnight, and
                // BETWEEN includes both.
                var end = !string.IsNullOrWhiteSpace(endDate) && DateTime.TryParse(endDate, out var end2) ? end2.Date : parsedStart.AddMonths(1).AddDays(-1);
                parsedEnd = end;

                // Each table dates its rows by different columns, so each gets its own clause;
                // COALESCE takes the first non-null date in the listed order, and the washbay
                // clause reduces its capture timestamp to a date before comparing.
                dateClause = "AND COALESCE(ALLOCATEDDATE, OFFLOADEDDATE, LOADEDDATE) BETWEEN @StartDate AND @EndDate";
                dieselDateClause = "AND COALESCE(ORDERDATE, CRE_DATE, INVOICEDATE) BETWEEN @StartDate AND @EndDate";
                washbayDateClause = "AND COALESCE(ORDERDATE, CINVDATE, SINVDATE, DATE(CAPTUREDATETIME)) BETWEEN @StartDate AND @EndDate";
            }

            // One parameter object, with the bounds as yyyy-MM-dd strings, is shared by the three
            // transaction queries.
            var queryParams = new { SubCode = subCode, StartDate = parsedStart.ToString("yyyy-MM-dd"), EndDate = parsedEnd.ToString("yyyy-MM-dd") };

            // 3. Load Turnover Details per RegNo
            string loadSql = $@"
                SELECT 
                    TRIM(UPPER(REGNO)) AS RegNo,
                    COUNT(*) AS TotalLoads,
                    SUM(CASE 
                        WHEN KILOOFFLOAD > KILOREADING AND KILOREADING > 0 AND (KILOOFFLOAD - KILOREADING) < 50000 THEN (KILOOFFLOAD - KILOREADING) 
                        WHEN COALESCE(TOTALKILO, 0) > 0 THEN TOTALKILO
                        WHEN COALESCE(kmstotal, 0) > 0 THEN kmstotal
                        WHEN COALESCE(kms, 0) > 0 THEN kms
                        ELSE 0 
                    END) AS TurnoverKm,
                    SUM(COALESCE(SINVSUBT, 0)) AS TurnoverExcl,
                    SUM(COALESCE(NULLIF(SINVTONS, 0), NULLIF(OFFMASS, 0), NULLIF(LOADMASS, 0), 0)) AS TotalTons
                FROM loadcons
                WHERE SUBCODE = @SubCode 
                  AND (CANCEL IS NULL OR CANCEL != 'Y')
                  {dateClause}
                GROUP BY TRIM(UPPER(REGNO))";

            // Per-load distance prefers the reading difference KILOOFFLOAD minus KILOREADING when
            // it is positive, the start reading is above zero and the gap is under 50000, so
            // readings of 120000 and 120850 give 850; otherwise it takes the first positive of
            // TOTALKILO, kmstotal and kms, else 0. Tons take the first non-zero of SINVTONS,
            // OFFMASS and LOADMASS, and loads marked CANCEL = 'Y' are excluded.
            var loadData = await connection.QueryAsync<dynamic>(loadSql, queryParams);
            var loadList = loadData.ToList();

            // Rows with a blank registration are dropped; keys compare case-insensitively,
            // matching the other two dictionaries and the merged set.
            var loadDict = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in loadList)
            {
                string reg = (string)row.RegNo;
                if (!string.IsNullOrWhiteSpace(reg)) loadDict[reg] = row;
            }

            // 4. Load Diesel Fuel Details per RegNo
            string dieselSql = $@"
                SELECT 
                    TRIM(UPPER(HORSEREGNO)) AS RegNo,
                    COUNT(*) AS TotalOrders,
                    SUM(CASE WHEN INVOICED = 'Y' THEN COALESCE(INVOICEAMOUNT, ORDERAMOUNT, 0) ELSE COALESCE(ORDERAMOUNT, 0) END) AS FuelCost,
                    SUM(CASE WHEN INVOICED = 'Y' THEN COALESCE(INVOICELITERS, ORDERLITER, 0) ELSE COALESCE(ORDERLITER, 0) END) AS FuelLiters,
                    MIN(CASE WHEN ODOREADING > 0 THEN ODOREADING ELSE NULL END) AS MinOdo,
                    MAX(CASE WHEN ODOREADING > 0 THEN ODOREADING ELSE NULL END) AS MaxOdo
                FROM dieseltrans
                WHERE SUBCODE = @SubCode 
                  AND (CANCELORDER IS NULL OR CANCELORDER != 'Y')
                  {dieselDateClause}
                GROUP BY TRIM(UPPER(HORSEREGNO))";

            // Invoiced diesel orders use the invoice amount and liters when present, otherwise the
            // order values; MinOdo and MaxOdo ignore non-positive readings and come back null when
            // none remain, which the distance logic below checks.
            var dieselData = await connection.QueryAsync<dynamic>(dieselSql, queryParams);
            var dieselList = dieselData.ToList();

            var dieselDict = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in dieselList)
            {
                string reg = (string)row.RegNo;
                if (!string.IsNullOrWhiteSpace(reg)) dieselDict[reg] = row;
            }

            // 5. Load Washbay Trans Details per RegNo
            string washbaySql = $@"
                SELECT 
                    TRIM(UPPER(HORSEREGNO)) AS RegNo,
                    COUNT(*) AS TotalOrders,
                    SUM(COALESCE(SINVEXCL, AMOUNT, 0)) AS WashbayCost
                FROM washbaytrans
                WHERE SUBCODE = @SubCode 
                  AND (CANCELORDER IS NULL OR CANCELORDER != 'Y')
                  {washbayDateClause}
                GROUP BY TRIM(UPPER(HORSEREGNO))";

            // Washbay cost prefers SINVEXCL over AMOUNT, and cancelled orders are skipped as with
            // diesel.
            var washbayData = await connection.QueryAsync<dynamic>(washbaySql, queryParams);
            var washbayList = washbayData.ToList();

            var washbayDict = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in washbayList)
            {
                string reg = (string)row.RegNo;
                if (!string.IsNullOrWhiteSpace(reg)) washbayDict[reg] = row;
            }

            // Combine all RegNos
            var allRegNos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A vehicle found in any of the three sources gets a candidate row, with the missing
            // sources contributing zeros.
            foreach (var k in loadDict.Keys) allRegNos.Add(k);
            foreach (var k in dieselDict.Keys) allRegNos.Add(k);
            foreach (var k in washbayDict.Keys) allRegNos.Add(k);

            var vehicleMetrics = new List<dynamic>();

            double totalTurnoverKm = 0;
            decimal totalTurnoverExcl = 0;
            double totalKmTravelled = 0;
            decimal totalFuelCost = 0;
            double totalFuelLiters = 0;
            decimal totalWashbayCost = 0;
            int totalLoads = 0;
            int totalFuelOrders = 0;
            int totalWashbayOrders = 0;

            // Rows come out sorted by registration using the default culture-aware string
            // comparison.
            foreach (var reg in allRegNos.OrderBy(r => r))
            {
                // TryGetValue yields null for a source with no rows for this vehicle; each read
                // below checks for that and for null aggregates before converting.
                dynamic l = loadDict.TryGetValue(reg, out var ldVal) ? ldVal : null;
                dynamic d = dieselDict.TryGetValue(reg, out var dsVal) ? dsVal : null;
                dynamic w = washbayDict.TryGetValue(reg, out var wbVal) ? wbVal : null;

                // Turnover & Loads
                double tK = l != null && l.TurnoverKm != null ? Convert.ToDouble(l.TurnoverKm) : 0.0;
                decimal tE = l != null && l.TurnoverExcl != null ? Convert.ToDecimal(l.TurnoverExcl) : 0.0m;
                double tT = l != null && l.TotalTons != null ? Convert.ToDouble(l.TotalTons) : 0.0;
                int tL = l != null && l.TotalLoads != null ? Convert.ToInt32(l.TotalLoads) : 0;

                // Fuel & Odos
                decimal fC = d != null && d.FuelCost != null ? Convert.ToDecimal(d.FuelCost) : 0.0m;
                double fL = d != null && d.FuelLiters != null ? Convert.ToDouble(d.FuelLiters) : 0.0;
                dynamic minOdo = d != null ? d.MinOdo : null;
                dynamic maxOdo = d != null ? d.MaxOdo : null;
                int tO = d != null && d.TotalOrders != null ? Convert.ToInt32(d.TotalOrders) : 0;

                // Breakdown KMs
                double km = 0;
                // Distance travelled prefers the diesel odometer span, so MinOdo 100000 and MaxOdo
                // 101500 give 1500; if readings are missing or do not increase, the load turnover
                // kilometres are used, else 0.
                if (minOdo != null && maxOdo != null && Convert.ToInt32(maxOdo) > Convert.ToInt32(minOdo))
                {
                    km = Convert.ToInt32(maxOdo) - Convert.ToInt32(minOdo);
                }
                else if (tK > 0)
                {
                    km = tK;
                }

                // Kilometres per litre, rounded to two places: 1200 km on 400 litres gives 3.0. It
                // is 0 when either value is zero, so nothing is divided by zero.
                double fM = fL > 0 && km > 0 ? Math.Round(km / fL, 2) : 0.0;

                // Washbay Cost
                decimal wC = w != null && w.WashbayCost != null ? Convert.ToDecimal(w.WashbayCost) : 0.0m;
                int wO = w != null && w.TotalOrders != null ? Convert.ToInt32(w.TotalOrders) : 0;

                // Profit & Cost Breakdown Percentages
                decimal prof = tE - fC - wC;
                // Fuel and washbay costs as percentages of turnover, so 3500 fuel on 10000
                // turnover gives 35.0; zero turnover yields 0 instead of dividing.
                double fPct = tE > 0 ? Math.Round((double)(fC / tE) * 100.0, 2) : 0.0; // % of Tariff in Fuel
                double wPct = tE > 0 ? Math.Round((double)(wC / tE) * 100.0, 2) : 0.0; // % of Tariff in Washbay

                // Vehicles with no turnover, turnover km, fuel cost, fuel liters or washbay cost
                // are dropped even if loads or orders were counted, and their counts and odometer
                // km are then left out of the totals as well.
                if (tE == 0 && tK <= 0 && fC == 0 && fL <= 0 && wC == 0) continue;

                // Aggregate grand totals
                totalTurnoverKm += tK;
                // Totals therefore cover only the vehicles that passed the check above.
                totalTurnoverExcl += tE;
                totalKmTravelled += km;
                totalFuelCost += fC;
                totalFuelLiters += fL;
                totalWashbayCost += wC;
                totalLoads += tL;
                totalFuelOrders += tO;
                totalWashbayOrders += wO;

                // Profit can be negative when fuel and washbay costs exceed turnover.
                vehicleMetrics.Add(new
                {
                    RegNo = reg,
                    TurnoverKm = tK,
                    TurnoverExcl = tE,
                    KmTravelled = km,
                    FuelCost = fC,
                    FuelLiters = fL,
                    FuelMpg = fM,
                    WashbayCost = wC,
                    Profit = prof,
                    FuelPercentage = fPct,
                    WashbayPercentage = wPct,
                    TotalLoads = tL,
                    TotalFuelOrders = tO,
                    TotalWashbayOrders = wO
                });
            }

            // Grand Totals
            double grandTotalCpKm = totalKmTravelled > 0 && totalFuelLiters > 0 ? Math.Round(totalKmTravelled / totalFuelLiters, 2) : 0.0;
            // Grand ratios are recomputed from the summed totals rather than averaged over vehicle
            // rows, so vehicles with more activity weigh more.
            double grandFuelPercentage = totalTurnoverExcl > 0 ? Math.Round((double)(totalFuelCost / totalTurnoverExcl) * 100.0, 2) : 0.0;
            double grandWashbayPercentage = totalTurnoverExcl > 0 ? Math.Round((double)(totalWashbayCost / totalTurnoverExcl) * 100.0, 2) : 0.0;

            // TotalProfit from the totals equals the sum of the vehicle profits, since both are
            // built from the same included vehicles.
            var summary = new
            {
                TotalVehicles = vehicleMetrics.Count,
                TotalTurnoverKm = totalTurnoverKm,
                TotalTurnoverExcl = totalTurnoverExcl,
                TotalKmTravelled = totalKmTravelled,
                TotalFuelCost = totalFuelCost,
                TotalFuelLiters = totalFuelLiters,
                TotalFuelMpg = grandTotalCpKm,
                TotalWashbayCost = totalWashbayCost,
                TotalProfit = totalTurnoverExcl - totalFuelCost - totalWashbayCost,
                TotalFuelPercentage = grandFuelPercentage,
                TotalWashbayPercentage = grandWashbayPercentage,
                TotalLoads = totalLoads,
                TotalFuelOrders = totalFuelOrders,
                TotalWashbayOrders = totalWashbayOrders
            };

            // When "all" was requested the range reads "All Time"; when filtering was skipped for
            // a missing or unparsable start, the formatted DateTime.MinValue and MaxValue bounds
            // are reported instead.
            return Ok(new
            {
                SubCode = subCode,
                CompanyName = companyName,
                RegNo = company?.RegNo ?? "",
                VatNo = company?.VatNo ?? "",
                DateRange = new { IsAllDates = isAllDates, StartDate = isAllDates ? "All Time" : parsedStart.ToString("yyyy-MM-dd"), EndDate = isAllDates ? "All Time" : parsedEnd.ToString("yyyy-MM-dd") },
                Vehicles = vehicleMetrics,
                Summary = summary
            });
        }
    }
}
