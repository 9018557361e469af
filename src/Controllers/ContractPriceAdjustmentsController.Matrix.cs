/*
 * Builds a month-by-month fuel and contract rate matrix for one customer, covering the chosen
 * month and the twelve before it, and returns it as JSON. One connection serves every query in
 * order: the customer lookup, the customer's fuel price history, the open contracts, and then one
 * confirmed price list per contract. Fuel prices become a month-over-month percentage that is
 * scaled by the fuel cost component, giving a rate adjustment per month. Each contract's prices
 * follow recorded price list rows where one covers a month, and otherwise compound forward by that
 * month's rate adjustment.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data.Connection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractPriceAdjustmentsController : ControllerBase
    {

        /// <summary>
        /// Get adjustment matrix for a customer
        /// </summary>
        [HttpGet("matrix")]
        public async Task<IActionResult> GetMatrix([FromQuery] string debCode, [FromQuery] string? endYearMonth = null)
        {
            if (string.IsNullOrWhiteSpace(debCode)) return BadRequest(new { message = "debCode is required." });

            // A single connection is disposed at the end of the method and is reused by every
            // query below, including the per-contract price list query inside the loop.
            using var conn = _dbConnectionFactory.CreateConnection();

            // 1. Get Customer Info
            var customerSql = "SELECT DEB_CODE AS DebCode, DEB_NAME AS DebName FROM clients WHERE DEB_CODE = @DebCode LIMIT 1";
            var customer = await conn.QueryFirstOrDefaultAsync<CustomerDto>(customerSql, new { DebCode = debCode });
            // An unknown debCode ends the request with 404 before any fuel or contract data is
            // read.
            if (customer == null) return NotFound(new { message = "Customer not found." });

            // 2. Determine 13 months (M-12 to M0)
            DateTime targetDate = DateTime.Now;
            // endYearMonth is expected as "yyyy-MM" because "-01" is appended to make a full date;
            // a missing or unparseable value falls back to the current month without an error.
            if (!string.IsNullOrWhiteSpace(endYearMonth) && DateTime.TryParse(endYearMonth + "-01", out var parsedEnd))
            {
                targetDate = parsedEnd;
            }
            // Truncating to the first of the month keeps the AddMonths steps on month boundaries.
            // The list then holds 13 entries, oldest first: index 0 is M-12 and index 12 is the
            // target month M0.
            DateTime baseDate = new DateTime(targetDate.Year, targetDate.Month, 1);
            var months = new List<DateTime>();
            for (int i = -12; i <= 0; i++)
            {
                months.Add(baseDate.AddMonths(i));
            }

            // 3. Get MonthlyMetrics (Customer Fuel Price History)
            var metricsSql = @"
                SELECT `year_month` AS YearMonth, `fuel_price` AS FuelPrice, `fuel_cost_component` AS FuelCostComponent
                FROM customer_fuel_price_history
                WHERE `debcode` = @DebCode
                ORDER BY `year_month` ASC";
            var metricsRaw = await conn.QueryAsync<dynamic>(metricsSql, new { DebCode = debCode });
            // The dictionary below is keyed on the year_month column cast to string, so lookups
            // only match if stored values use the same "yyyy-MM" format. Two rows with the same
            // year_month for one customer make ToDictionary throw.
            var metricsList = metricsRaw.ToList();

            // Parse to dictionary by Year-Month
            var fuelPricesDict = metricsList.ToDictionary(
                x => (string)x.YearMonth,
                x => new { FuelPrice = Convert.ToDecimal(x.FuelPrice), Component = Convert.ToDecimal(x.FuelCostComponent) }
            );

            // Calculate adjustments
            var monthMetricsList = new List<MonthMetricDto>();
            // Starts at 0, so window months that come before any recorded fuel price get a price
            // of 0 and a zero adjustment.
            decimal lastValidFuelPrice = 0;
            for (int i = 0; i < months.Count; i++)
            {
                var m = months[i];
                string yearMonth = m.ToString("yyyy-MM");
                string monthLabel = m.ToString("MMM-yy");
                // Only the oldest column gets the "Rate as at" header, because it is the starting
                // point the later columns are measured against.
                string headerDateText = i == 0 ? $"Rate as at {m.ToString("MMM")} '{m.ToString("yy")}" : m.ToString("MMM-yy");

                decimal thisFuelPrice = 0;
                // The 40 fallback applies only to months with no history row. Unlike the fuel
                // price, the component is not carried forward from earlier months.
                decimal fuelCostComponentPerc = 40m; // Fallback common component

                if (fuelPricesDict.TryGetValue(yearMonth, out var metric))
                {
                    thisFuelPrice = metric.FuelPrice;
                    fuelCostComponentPerc = metric.Component;
                }
                else
                {
                    // If no metric for this month, carry forward last valid
                    thisFuelPrice = lastValidFuelPrice;
                }

                // Carry forward valid values for later months that have no pre-recorded fuel data
                if (thisFuelPrice > 0)
                {
                    lastValidFuelPrice = thisFuelPrice;
                }

                decimal prevFuelPrice = 0;
                if (i > 0)
                {
                    // This uses the previous entry's stored price, which is already rounded to 4
                    // decimals, so the month-over-month change works on rounded values.
                    prevFuelPrice = monthMetricsList[i - 1].ThisFuelPrice;
                }
                else
                {
                    // For the first month, try to get previous month's fuel price
                    var prevMonthDate = m.AddMonths(-1);
                    string prevYearMonth = prevMonthDate.ToString("yyyy-MM");
                    // For the oldest month, the price from the month just before the window is
                    // used where it exists, so the first column can still show a real movement.
                    if (fuelPricesDict.TryGetValue(prevYearMonth, out var prevMetric))
                    {
                        prevFuelPrice = prevMetric.FuelPrice;
                    }
                    else
                    {
                        // With no earlier price, the month is compared with itself, which gives a
                        // 0% adjustment and no movement.
                        prevFuelPrice = thisFuelPrice > 0 ? thisFuelPrice : 0;
                    }
                }

                decimal fuelAdjustmentPerc = 0;
                if (prevFuelPrice > 0 && thisFuelPrice > 0)
                {
                    // Example: prev 2.00 and this 2.10 give 5%. With a 40% component, the rate
                    // adjustment on the next line is 2%. A zero on either side leaves the
                    // adjustment at 0 and avoids division by zero.
                    fuelAdjustmentPerc = ((thisFuelPrice - prevFuelPrice) / prevFuelPrice) * 100m;
                }

                // Rate Adjustment = FuelAdjustmentPerc * (FuelCostComponentPerc / 100)
                decimal rateAdjustmentPerc = fuelAdjustmentPerc * (fuelCostComponentPerc / 100m);

                // Fuel Movement = ThisFuelPrice - PrevFuelPrice
                decimal fuelMovement = (thisFuelPrice > 0 && prevFuelPrice > 0) ? (thisFuelPrice - prevFuelPrice) : 0;

                // The rate loop below reads these entries by the same index i, so this list must
                // stay in the same order as months.
                monthMetricsList.Add(new MonthMetricDto
                {
                    YearMonth = yearMonth,
                    MonthLabel = monthLabel,
                    HeaderDateText = headerDateText,
                    PrevFuelPrice = Math.Round(prevFuelPrice, 4),
                    ThisFuelPrice = Math.Round(thisFuelPrice, 4),
                    FuelAdjustmentPerc = Math.Round(fuelAdjustmentPerc, 4),
                    FuelCostComponentPerc = Math.Round(fuelCostComponentPerc, 2),
                    RateAdjustmentPerc = Math.Round(rateAdjustmentPerc, 4),
                    FuelMovement = Math.Round(fuelMovement, 4),
                    IsCurrentMonth = (i == months.Count - 1)
                });
            }

            // 4. Get Contracts
            var contractsSql = @"
                SELECT CONTRACTNO as ContractNo, CONTRACTNAME as ContractName, SHORTDESC as ShortDesc
                FROM contracts
                WHERE DEBCODE = @DebCode AND COALESCE(COMPLETED, 'N') != 'Y'
                ORDER BY CONTRACTNAME ASC";
            // Contracts with a NULL COMPLETED flag count as open because of the COALESCE.
            var contractsRaw = await conn.QueryAsync<dynamic>(contractsSql, new { DebCode = debCode });

            var contractMatrixRows = new List<ContractMatrixRowDto>();

            foreach (var c in contractsRaw)
            {
                int contractNo = Convert.ToInt32(c.ContractNo);
                string contractName = (string)c.ContractName ?? string.Empty;
                string shortDesc = (string)c.ShortDesc ?? string.Empty;

                // Fetch contract_price_list entries
                var priceListSql = @"
                    SELECT AUTONO, STARTDATE, ENDDATE,
                           COALESCE(COSTPRICE, 0) AS COSTPRICE,
                           COALESCE(SUBPRICE, 0) AS SUBPRICE,
                           COALESCE(DEDPRICE, 0) AS DEDPRICE,
                           COALESCE(SPEPRICE, 0) AS SPEPRICE,
                           CONFIREMED
                    FROM contract_price_list
                    WHERE CONTRACTNO = @ContractNo AND CONFIREMED = 'Y'
                    ORDER BY STARTDATE ASC, AUTONO ASC";
                // Only confirmed rows are read, ordered by start date and then AUTONO, and the
                // base price selection below relies on that order.
                var priceListRaw = await conn.QueryAsync<dynamic>(priceListSql, new { ContractNo = contractNo });
                var priceList = priceListRaw.ToList();

                decimal baseCostPrice = 0m;
                decimal baseSubPrice = 0m;
                decimal baseDedPrice = 0m;
                decimal baseSpePrice = 0m;

                // Each base price is the first positive value in its own column, taken
                // independently. The four bases can therefore come from different price list rows,
                // and a column with no positive value stays 0.
                if (priceList.Any())
                {
                    var firstCost = priceList.FirstOrDefault(r => r.COSTPRICE != null && Convert.ToDecimal(r.COSTPRICE) > 0);
                    if (firstCost != null) baseCostPrice = Convert.ToDecimal(firstCost.COSTPRICE);

                    var firstSub = priceList.FirstOrDefault(r => r.SUBPRICE != null && Convert.ToDecimal(r.SUBPRICE) > 0);
                    if (firstSub != null) baseSubPrice = Convert.ToDecimal(firstSub.SUBPRICE);

                    var firstDed = priceList.FirstOrDefault(r => r.DEDPRICE != null && Convert.ToDecimal(r.DEDPRICE) > 0);
                    if (firstDed != null) baseDedPrice = Convert.ToDecimal(firstDed.DEDPRICE);

                    var firstSpe = priceList.FirstOrDefault(r => r.SPEPRICE != null && Convert.ToDecimal(r.SPEPRICE) > 0);
                    if (firstSpe != null) baseSpePrice = Convert.ToDecimal(firstSpe.SPEPRICE);
                }

                var monthlyRates = new List<MonthlyRateDto>();
                // These running prices carry state across months. Each month either replaces them
                // with a recorded row or compounds them from the previous month's values.
                decimal cRate = baseCostPrice, cSub = baseSubPrice, cDed = baseDedPrice, cSpe = baseSpePrice;

                for (int i = 0; i < months.Count; i++)
                {
                    var monthDate = months[i];
                    var monthStart = new DateTime(monthDate.Year, monthDate.Month, 1);
                    // monthEnd is midnight on the month's last day. A row counts for the month if
                    // its start is on or before that day and its end is on or after the first of
                    // the month.
                    var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                    string yearMonth = monthDate.ToString("yyyy-MM");

                    // A NULL ENDDATE makes the row open-ended. When several rows overlap the
                    // month, the latest start wins, with ties broken by the highest AUTONO.
                    var activeRateReading = priceList
                        .Where(r => r.STARTDATE != null)
                        .Where(r =>
                        {
                            DateTime readingStart = Convert.ToDateTime(r.STARTDATE);
                            DateTime readingEnd = r.ENDDATE != null ? Convert.ToDateTime(r.ENDDATE) : DateTime.MaxValue;
                            return readingStart <= monthEnd && readingEnd >= monthStart;
                        })
                        .OrderByDescending(r => Convert.ToDateTime(r.STARTDATE))
                        .ThenByDescending(r => Convert.ToInt32(r.AUTONO))
                        .FirstOrDefault();

                    bool isDbRecorded = false;
                    bool isRateChangeMonth = false;

                    if (activeRateReading != null)
                    {
                        decimal readingCostPrice = activeRateReading.COSTPRICE != null ? Convert.ToDecimal(activeRateReading.COSTPRICE) : 0m;
                        decimal readingSubPrice = activeRateReading.SUBPRICE != null ? Convert.ToDecimal(activeRateReading.SUBPRICE) : 0m;
                        decimal readingDedPrice = activeRateReading.DEDPRICE != null ? Convert.ToDecimal(activeRateReading.DEDPRICE) : 0m;
                        decimal readingSpePrice = activeRateReading.SPEPRICE != null ? Convert.ToDecimal(activeRateReading.SPEPRICE) : 0m;

                        // A covering row whose four prices are all zero is ignored. That month is
                        // treated as unrecorded and escalated like any other.
                        if (readingCostPrice > 0 || readingSubPrice > 0 || readingDedPrice > 0 || readingSpePrice > 0)
                        {
                            // A recorded row overwrites all four running prices at once, including
                            // any that are zero in that row.
                            cRate = readingCostPrice;
                            cSub = readingSubPrice;
                            cDed = readingDedPrice;
                            cSpe = readingSpePrice;
                            isDbRecorded = true;

                            DateTime readingDateStart = Convert.ToDateTime(activeRateReading.STARTDATE);
                            // A month is flagged as a rate change only when the row's start falls
                            // inside it, not when the row merely continues from an earlier month.
                            if (readingDateStart.Year == monthDate.Year && readingDateStart.Month == monthDate.Month)
                            {
                                isRateChangeMonth = true;
                            }
                        }
                    }

                    // Unrecorded months compound from the previous month, rounding to 2 decimals
                    // at each step. For example, 100.00 at +2% becomes 102.00, and then -1% gives
                    // 100.98. Month 0 is never escalated, so without a covering row it keeps the
                    // base prices.
                    if (!isDbRecorded && i > 0)
                    {
                        decimal rateAdjPerc = monthMetricsList[i].RateAdjustmentPerc;
                        decimal multiFactor = 1m + (rateAdjPerc / 100m);

                        cRate = Math.Round(cRate * multiFactor, 2);
                        cSub = Math.Round(cSub * multiFactor, 2);
                        cDed = Math.Round(cDed * multiFactor, 2);
                        cSpe = Math.Round(cSpe * multiFactor, 2);
                    }

                    // Rate and CostPrice carry the same value.
                    monthlyRates.Add(new MonthlyRateDto
                    {
                        YearMonth = yearMonth,
                        Rate = Math.Round(cRate, 2),
                        CostPrice = Math.Round(cRate, 2),
                        SubPrice = Math.Round(cSub, 2),
                        DedPrice = Math.Round(cDed, 2),
                        SpePrice = Math.Round(cSpe, 2),
                        IsRateChangeMonth = isRateChangeMonth,
                        IsDbRecorded = isDbRecorded
                    });
                }

                // The base figures reported for the contract are the month 0 prices, which may be
                // a covering row's values rather than the first-positive bases computed above.
                contractMatrixRows.Add(new ContractMatrixRowDto
                {
                    ContractNo = contractNo,
                    ContractName = contractName,
                    ShortDesc = shortDesc,
                    BaseRate = monthlyRates.FirstOrDefault()?.CostPrice ?? baseCostPrice,
                    BaseCostPrice = monthlyRates.FirstOrDefault()?.CostPrice ?? baseCostPrice,
                    BaseSubPrice = monthlyRates.FirstOrDefault()?.SubPrice ?? baseSubPrice,
                    BaseDedPrice = monthlyRates.FirstOrDefault()?.DedPrice ?? baseDedPrice,
                    BaseSpePrice = monthlyRates.FirstOrDefault()?.SpePrice ?? baseSpePrice,
                    MonthlyRates = monthlyRates
                });
            }

            // Contracts are re-sorted in memory by name with the default string comparer, which
            // can order names differently from the database collation used in the SQL ORDER BY.
            var finalResult = new MatrixResponseDto
            {
                DebCode = customer.DebCode,
                DebName = customer.DebName,
                Months = monthMetricsList,
                Contracts = contractMatrixRows.OrderBy(c => c.ContractName).ToList()
            };

            return Ok(finalResult);
        }
    }
}
