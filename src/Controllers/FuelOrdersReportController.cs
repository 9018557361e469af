/*
 * Serves two read-only fuel order report endpoints. One returns the company header row and the
 * depot list. The other totals orders per depot over a date range and rolls them up into KPIs.
 * Each action opens its own connection from the injected factory, runs Dapper queries, and maps
 * the dynamic rows into DTOs or anonymous objects. Any exception becomes an HTTP 500 carrying the
 * exception message, and both route prefixes reach the same actions.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/reports/fuel-orders")]
[Route("api/fuel-orders-report")]
public partial class FuelOrdersReportController : ControllerBase
{
    /// <summary>
    /// Each action makes a new connection from this factory, and the using declaration disposes it
    /// when the action returns.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;

    public FuelOrdersReportController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            
            // LIMIT 1 means only one company row is read, and if the table is empty
            // QueryFirstOrDefaultAsync gives null, so company serializes as null.
            var companySql = @"
                    SELECT 
                        COMPANYNAME as CompanyName,
                        COMPANYREG as RegNo,
                        COMPANYVAT as VatNo
                    FROM companyinfo
                    LIMIT 1";
            
            var company = await conn.QueryFirstOrDefaultAsync(companySql);

            // A blank or whitespace-only depot name falls back to a generated label, so depot 7
            // becomes "Depot #7". The sort uses this label.
            var depotsSql = @"
                    SELECT 
                        d.DEPOTCODE as Code, 
                        COALESCE(NULLIF(TRIM(d.DEPOTNAME), ''), CONCAT('Depot #', d.DEPOTCODE)) as Description
                    FROM diesel_depots d
                    WHERE d.DEPOTCODE IS NOT NULL
                    ORDER BY Description ASC";

            var depots = (await conn.QueryAsync(depotsSql)).ToList();

            return Ok(new { company, depots });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to load fuel orders lookups", error = ex.Message });
        }
    }

    [HttpGet("depots")]
    public async Task<IActionResult> GetDepotsSummary(
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] string? status = "OPEN",
        [FromQuery] int? depotCode = null,
        [FromQuery] string? search = null)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            // Default to current month if dates not provided
            var today = DateTime.Today;
            // Missing dates default to the first of the current month through today. A reversed
            // range is swapped, so a start on the 20th and an end on the 5th become the 5th to the
            // 20th.
            var start = startDate?.Date ?? new DateTime(today.Year, today.Month, 1);
            var end = endDate?.Date ?? today;
            if (end < start)
            {
                var temp = start;
                start = end;
                end = temp;
            }
            // The upper bound is the last whole second of the end day, so orders timed during that
            // day still fall inside the range.
            var endOfDay = end.Date.AddDays(1).AddSeconds(-1);

            var whereClauses = new List<string>
            {
                "d.ORDERDATE >= @StartDate",
                "d.ORDERDATE <= @EndDate"
            };

            var parameters = new DynamicParameters();
            parameters.Add("StartDate", start);
            parameters.Add("EndDate", endOfDay);

            // Status is trimmed and compared case-insensitively. Any value other than CANCELED,
            // including null or empty, selects the open report.
            var isCanceled = (status ?? string.Empty).Trim().ToUpperInvariant() == "CANCELED";
            if (isCanceled)
            {
                whereClauses.Add("d.CANCELORDER = 'Y'");
            }
            else
            {
                // In SQL a NULL CANCELORDER fails != 'Y', so rows with no cancel flag are matched
                // explicitly for the open report.
                whereClauses.Add("(d.CANCELORDER != 'Y' OR d.CANCELORDER IS NULL)");
                // The open report also keeps only uninvoiced orders, treating 'N', NULL and empty
                // as not invoiced.
                whereClauses.Add("(d.INVOICED = 'N' OR d.INVOICED IS NULL OR d.INVOICED = '')");
            }

            // A zero or negative depot code is ignored, so every depot is included.
            if (depotCode.HasValue && depotCode.Value > 0)
            {
                whereClauses.Add("d.DEPOTCODE = @DepotCode");
                parameters.Add("DepotCode", depotCode.Value);
            }

            // The clauses are fixed text and request values travel only as Dapper parameters, so
            // the interpolation below adds no request text to the SQL.
            var whereStr = "WHERE " + string.Join(" AND ", whereClauses);

            // Cost is liters times cost price when a cost price above zero exists, otherwise the
            // order amount itself, which gives that order zero profit. The GROUP BY repeats the
            // depot label expression so it matches the selected DepotName.
            var sql = $@"
                    SELECT 
                        d.DEPOTCODE as DepotCode,
                        COALESCE(NULLIF(TRIM(dep.DEPOTNAME), ''), CONCAT('Depot #', d.DEPOTCODE)) as DepotName,
                        COUNT(*) as OrderCount,
                        SUM(COALESCE(d.ORDERLITER, 0)) as TotalLiters,
                        SUM(CASE 
                            WHEN d.ORDERCOSTPRICE > 0 THEN d.ORDERLITER * d.ORDERCOSTPRICE 
                            ELSE d.ORDERAMOUNT 
                        END) as TotalCost,
                        SUM(COALESCE(d.ORDERAMOUNT, 0)) as TotalRevenue
                    FROM dieseltrans d
                    LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                    {whereStr}
                    GROUP BY d.DEPOTCODE, COALESCE(NULLIF(TRIM(dep.DEPOTNAME), ''), CONCAT('Depot #', d.DEPOTCODE))
                    ORDER BY OrderCount DESC, TotalRevenue DESC";

            var results = (await conn.QueryAsync(sql, parameters)).ToList();
            
            var reports = results.Select(r => {
                int count = (int)r.OrderCount;
                // The ?? 0m turns a NULL sum into zero before the decimal cast.
                decimal liters = (decimal)(r.TotalLiters ?? 0m);
                decimal cost = (decimal)(r.TotalCost ?? 0m);
                decimal revenue = (decimal)(r.TotalRevenue ?? 0m);
                decimal gp = revenue - cost;
                // With revenue 1000, cost 800 and 500 liters, profit is 200, margin is 20.00,
                // average cost per liter is 1.60 and average price per liter is 2.00. A zero
                // revenue or zero liters yields 0 instead of dividing.
                decimal marginPercent = revenue > 0 ? Math.Round((gp / revenue) * 100m, 2) : 0m;
                decimal avgCostPerL = liters > 0 ? Math.Round(cost / liters, 2) : 0m;
                decimal avgPricePerL = liters > 0 ? Math.Round(revenue / liters, 2) : 0m;

                return new FuelOrderDepotSummaryDto
                {
                    DepotCode = (int)r.DepotCode,
                    DepotName = (string)r.DepotName,
                    OrderCount = count,
                    TotalLiters = liters,
                    TotalCost = cost,
                    TotalRevenue = revenue,
                    GrossProfit = gp,
                    MarginPercent = marginPercent,
                    AvgCostPerLiter = avgCostPerL,
                    AvgPricePerLiter = avgPricePerL
                };
            }).ToList();

            // Search runs in memory after aggregation as a case-insensitive substring match on
            // depot name or code, so the KPIs below cover only the matching depots.
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim().ToLowerInvariant();
                reports = reports.Where(d => 
                    d.DepotName.ToLowerInvariant().Contains(s) || 
                    d.DepotCode.ToString().Contains(s)
                ).ToList();
            }

            // Overall margin is recomputed from these summed totals rather than averaged from the
            // per-depot percentages.
            var totalCost = reports.Sum(d => d.TotalCost);
            var totalRevenue = reports.Sum(d => d.TotalRevenue);
            var totalGP = totalRevenue - totalCost;

            var totalOrders = reports.Sum(d => d.OrderCount);
            var totalLiters = reports.Sum(d => d.TotalLiters);

            // ActiveDepotsCount is the number of depot rows left after filtering. Average liters
            // per order is rounded to one decimal.
            var kpis = new FuelOrdersKpisDto
            {
                TotalOrders = totalOrders,
                TotalLiters = totalLiters,
                TotalCost = totalCost,
                TotalRevenue = totalRevenue,
                GrossProfit = totalGP,
                MarginPercent = totalRevenue > 0 ? Math.Round((totalGP / totalRevenue) * 100m, 2) : 0m,
                ActiveDepotsCount = reports.Count,
                AvgLitersPerOrder = totalOrders > 0 ? Math.Round(totalLiters / totalOrders, 1) : 0m
            };

            // The reported dates are the ones after defaulting and swapping, formatted as
            // date-only strings, and Filter is the normalized status.
            return Ok(new
            {
                StartDate = start.ToString("yyyy-MM-dd"),
                EndDate = end.ToString("yyyy-MM-dd"),
                Filter = isCanceled ? "CANCELED" : "OPEN",
                Kpis = kpis,
                Depots = reports
            });
        }
        catch (Exception ex)
        {
            // The error body has the same message and error shape as the lookups endpoint.
            return StatusCode(500, new { message = "Failed to load fuel orders depot summary", error = ex.Message });
        }
    }
}
