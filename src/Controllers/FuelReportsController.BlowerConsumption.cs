/*
 * Serves a GET report of trailer-blower diesel transactions. It reads optional query filters and
 * builds a parameterized SQL query that joins trailer, subsidiary and depot lookups onto each
 * transaction. It runs the query through Dapper on a connection from the controller's connection
 * factory. One projection pass turns each dynamic row into a typed record and accumulates litre,
 * cost and burn-rate totals along the way. The rounded totals and the records are returned
 * together as a single JSON object.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Infrastructure;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelReportsController : ControllerBase
    {
        /// <summary>
        /// Generates a detailed report for trailer blower consumption.
        /// Filters records by date range, specific trailer, and subsidiary (customer).
        /// </summary>
        [HttpGet("blower-consumption")]
        public async Task<IActionResult> GetBlowerConsumptionReport(
            [FromQuery] string startDate = null,
            [FromQuery] string endDate = null,
            [FromQuery] string trailerReg = null,
            [FromQuery] string subCode = null)
        {
            // The using declaration disposes the connection when the method returns, including
            // when parsing or the query throws.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Set default range if not provided (last 30 days)
            DateTime start = string.IsNullOrWhiteSpace(startDate) ? DateTime.Today.AddDays(-30) : DateTime.Parse(startDate);
            // DateTime.Parse throws on unparseable text, and nothing here catches it. With neither
            // bound given, the range runs from thirty days before today to today, both at
            // midnight.
            DateTime end = string.IsNullOrWhiteSpace(endDate) ? DateTime.Today : DateTime.Parse(endDate);

            // Build dynamic query
            var sql = @"
                SELECT 
                    d.ODERNO AS OrderNo,
                    d.ORDERDATE AS OrderDate,
                    d.ORDERTIME AS OrderTime,
                    d.HORSEREGNO AS TrailerReg,
                    COALESCE(d.FLEETNO, tr.FLEETNO, '') AS FleetNo,
                    d.SUBCODE AS SubCode,
                    COALESCE(sg.CRNAME, CASE WHEN d.SUBCODE = '999999' THEN 'CONTOSO HAULAGE' ELSE d.SUBCODE END) AS OwnerName,
                    d.DEPOTCODE AS DepotCode,
                    COALESCE(dep.DEPOTNAME, '') AS DepotName,
                    d.ODOREADING AS EngineHours,
                    d.ORDERLITER AS Liters,
                    d.DEPOTPRICE AS PricePerLiter,
                    d.ORDERAMOUNT AS TotalCost,
                    COALESCE(d.burn_rate_lh, 0.00) AS BurnRateLh,
                    COALESCE(tr.blower_make_model, '') AS BlowerModel,
                    COALESCE(tr.blower_tank_capacity, 100) AS TankCapacity
                FROM dieseltrans d
                LEFT JOIN trailerainfo tr ON UPPER(TRIM(tr.REGISTRATIONNO)) = UPPER(TRIM(d.HORSEREGNO))
                LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.SUBCODE)
                LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                WHERE d.asset_type = 'TRAILER_BLOWER' 
                  AND d.CANCELORDER != 'Y'
                  AND d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate";

            // Dates and filters go in as named parameters rather than being spliced into the SQL
            // text.
            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", end);

            // This condition is appended only when a trailer is given. Both sides are trimmed and
            // upper-cased, as in the trailer join, so " abc123" matches "ABC123 ".
            if (!string.IsNullOrWhiteSpace(trailerReg))
            {
                sql += " AND UPPER(TRIM(d.HORSEREGNO)) = UPPER(TRIM(@TrailerReg))";
                parameters.Add("TrailerReg", trailerReg.Trim());
            }

            if (!string.IsNullOrWhiteSpace(subCode))
            {
                // Unlike the trailer filter, this comparison trims both sides but does not
                // upper-case them.
                sql += " AND TRIM(d.SUBCODE) = @SubCode";
                parameters.Add("SubCode", subCode.Trim());
            }

            // The ORDER BY is appended after every optional condition so those conditions stay
            // inside the WHERE clause. Rows come newest first, with order number breaking ties.
            sql += " ORDER BY d.ORDERDATE DESC, d.ORDERTIME DESC, d.ODERNO DESC";

            var rowData = await connection.QueryAsync<dynamic>(sql, parameters);
            var dataList = rowData.ToList();

            // Calculate aggregates
            decimal totalLiters = 0;
            decimal totalCost = 0;
            decimal totalBurnRateSum = 0;
            int burnRateCount = 0;

            // The totals are updated inside the projection, so they are filled only because the
            // trailing ToList enumerates it exactly once. Enumerating the query again would add
            // every row a second time.
            var records = dataList.Select(r =>
            {
                decimal liters = Convert.ToDecimal(r.Liters ?? 0);
                decimal cost = Convert.ToDecimal(r.TotalCost ?? 0);
                decimal lhBurnRate = Convert.ToDecimal(r.BurnRateLh ?? 0);

                totalLiters += liters;
                totalCost += cost;

                // Zero burn rates, including NULLs coalesced to zero in SQL, are left out of the
                // average. For example, rates 0, 12.5 and 13.0 give a sum of 25.5 over a count of
                // 2.
                if (lhBurnRate > 0)
                {
                    totalBurnRateSum += lhBurnRate;
                    burnRateCount++;
                }

                // Null columns become empty strings or zero, except TankCapacity, which falls back
                // to 100 here as well as in SQL.
                return new
                {
                    OrderNo = Convert.ToInt32(r.OrderNo),
                    OrderDate = r.OrderDate != null ? Convert.ToDateTime(r.OrderDate).ToString("yyyy-MM-dd") : "",
                    OrderTime = r.OrderTime?.ToString() ?? "",
                    TrailerReg = r.TrailerReg?.ToString() ?? "",
                    FleetNo = r.FleetNo?.ToString() ?? "",
                    SubCode = r.SubCode?.ToString() ?? "",
                    OwnerName = r.OwnerName?.ToString() ?? "",
                    DepotCode = Convert.ToInt32(r.DepotCode ?? 0),
                    DepotName = r.DepotName?.ToString() ?? "",
                    EngineHours = Convert.ToInt32(r.EngineHours ?? 0),
                    Liters = liters,
                    PricePerLiter = Convert.ToDecimal(r.PricePerLiter ?? 0),
                    TotalCost = cost,
                    BurnRateLh = lhBurnRate,
                    BlowerModel = r.BlowerModel?.ToString() ?? "",
                    TankCapacity = Convert.ToInt32(r.TankCapacity ?? 100)
                };
            }).ToList();

            // Continuing the example, 25.5 / 2 gives 12.75. With no positive rates, the count
            // stays 0 and the average is 0 instead of a division by zero.
            decimal averageBurnRate = burnRateCount > 0 ? Math.Round(totalBurnRateSum / burnRateCount, 2) : 0;

            // Only the totals are rounded to two places; each record keeps its unrounded values.
            return Ok(new
            {
                StartDate = start.ToString("yyyy-MM-dd"),
                EndDate = end.ToString("yyyy-MM-dd"),
                TotalRecords = records.Count,
                TotalLiters = Math.Round(totalLiters, 2),
                TotalCost = Math.Round(totalCost, 2),
                AverageBurnRateLh = averageBurnRate,
                Records = records
            });
        }
    }
}
