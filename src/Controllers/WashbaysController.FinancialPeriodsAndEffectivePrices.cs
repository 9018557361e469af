/*
 * Builds the list of open washbay financial periods from month-end settings, and returns the
 * confirmed washbay prices that apply to a depot on a given day. Periods are yyyymm integers. The
 * period helper runs on a connection supplied by its caller and catches errors from its query and
 * conversions. When no period can be derived, it falls back to the open period or to the current
 * calendar month. The price endpoint opens its own connection and returns the query rows
 * unchanged. Any failure there becomes a 500 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Options;
using QRCoder;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Yields every month after closePeriod up to and including openPeriod, with currentPeriod
        /// set to openPeriod; e.g. closePeriod 202411 and openPeriod 202502 give 202412, 202501,
        /// 202502.
        /// </summary>
        private async Task<(List<int> periods, int currentPeriod, int closePeriod, int openPeriod)> GetWashbayFinancialPeriodsInternalAsync(System.Data.IDbConnection connection)
        {
            var periods = new List<int>();
            int currentPeriod = 0;
            int closePeriod = 0;
            int openPeriod = 0;
            try
            {
                // The CASE ordering with LIMIT 1 takes the 'W' row when one exists and uses an 'L'
                // row only otherwise.
                var row = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        closeperiod AS ClosePeriod, 
                        openperiod AS OpenPeriod 
                    FROM system_monthend 
                    WHERE systemtype = 'W' OR systemtype = 'L' 
                    ORDER BY (CASE WHEN systemtype = 'W' THEN 1 ELSE 2 END) 
                    LIMIT 1;");

                // If either column is null or no row is found, all three values stay 0 and the
                // fallback below decides the result.
                if (row != null && row.ClosePeriod != null && row.OpenPeriod != null)
                {
                    closePeriod = Convert.ToInt32(row.ClosePeriod);
                    openPeriod = Convert.ToInt32(row.OpenPeriod);
                    currentPeriod = openPeriod;

                    // Starts one month after the closed period; 202412 splits into year 2024 and
                    // month 12, which rolls over to 202501.
                    int y = closePeriod / 100;
                    int m = closePeriod % 100;
                    if (m == 12)
                    {
                        y++;
                        m = 1;
                    }
                    else
                    {
                        m++;
                    }

                    int cursor = y * 100 + m;
                    // When openPeriod is not later than the month after closePeriod, no period is
                    // added and the fallback applies.
                    while (cursor <= openPeriod)
                    {
                        periods.Add(cursor);
                        int cy = cursor / 100;
                        int cm = cursor % 100;
                        if (cm == 12)
                        {
                            cy++;
                            cm = 1;
                        }
                        else
                        {
                            cm++;
                        }
                        cursor = cy * 100 + cm;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so values assigned before the failure are kept and the
                // fallback still runs.
                Console.WriteLine("Error retrieving system_monthend for washbays: " + ex.Message);
            }

            // Ensures at least one period is returned. closePeriod keeps whatever was read, or 0
            // if nothing was read.
            if (!periods.Any())
            {
                if (openPeriod > 0)
                {
                    periods.Add(openPeriod);
                    currentPeriod = openPeriod;
                }
                else
                {
                    // Today's month as yyyymm, e.g. March 2025 gives 202503, and it becomes both
                    // the current and the open period.
                    int p = DateTime.Today.Year * 100 + DateTime.Today.Month;
                    periods.Add(p);
                    currentPeriod = p;
                    openPeriod = p;
                }
            }

            return (periods, currentPeriod, closePeriod, openPeriod);
        }

        [HttpGet("effective-prices")]
        public async Task<IActionResult> GetEffectivePrices([FromQuery] int depotCode, [FromQuery] DateTime? orderDate)
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // Drops the time of day so it matches the DATE() comparisons, which makes a
                    // range ending on the target day still count.
                    var targetDate = orderDate?.Date ?? DateTime.Today;

                    // Keeps only rows whose trimmed, upper-cased confirmation flag is 'Y',
                    // treating null as 'N', and treats a null TODATE as open-ended. Overlapping
                    // ranges for one wash type are all returned, newest FROMDATE first within each
                    // type.
                    var prices = await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        wpl.AUTONO AS AutoNo,
                        wpl.DEPOTCODE AS DepotCode,
                        wpl.WASHTYPE AS WashType,
                        wpl.FROMDATE AS FromDate,
                        wpl.TODATE AS ToDate,
                        COALESCE(wpl.COSTPRICE, 0) AS CostPrice,
                        COALESCE(wpl.STDPRICE, 0) AS StdPrice,
                        COALESCE(wpl.DEBSUBPRICE, 0) AS DebSubPrice,
                        COALESCE(wpl.SPECIALPRICE, 0) AS SpecialPrice,
                        COALESCE(wpl.PRICECONFIRMED, 'N') AS PriceConfirmed,
                        COALESCE(wt.NAME, CONCAT('Wash Type #', wpl.WASHTYPE)) AS WashTypeName
                    FROM washbay_pricelist wpl
                    LEFT OUTER JOIN washtypes wt ON wt.`NO` = wpl.WASHTYPE
                    WHERE wpl.DEPOTCODE = @DepotCode
                      AND UPPER(TRIM(COALESCE(wpl.PRICECONFIRMED, 'N'))) = 'Y'
                      AND DATE(wpl.FROMDATE) <= @TargetDate
                      AND (wpl.TODATE IS NULL OR DATE(wpl.TODATE) >= @TargetDate)
                    ORDER BY wpl.WASHTYPE ASC, wpl.FROMDATE DESC;",
                        new { DepotCode = depotCode, TargetDate = targetDate });

                    return Ok(prices);
                }
            }
            catch (Exception ex)
            {
                // The exception message is passed back to the client in the response body.
                return StatusCode(500, new { message = "Failed to retrieve effective washbay prices", error = ex.Message });
            }
        }
    }
}
