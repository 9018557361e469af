/*
 * Serves and edits monthly own-fleet budget rows in budgets_ownfleet. Each row is keyed by year,
 * month and cost code, and cost code -1 stands for the whole fleet rather than one cost group.
 * Read actions join costgroups and truckinfo to attach truck counts, fill gaps with zero or
 * fallback values, and work out totals, margins and daily averages in C#. Write actions share one
 * MySQL-style INSERT ... ON DUPLICATE KEY UPDATE statement; the multi-row ones run it inside a
 * transaction. Each action opens its own connection and turns any exception into a 500 response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Routed at api/OwnFleetBudget, since [controller] takes the class name without its Controller
    /// suffix; it keeps no per-request state besides the two injected services.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class OwnFleetBudgetController : ControllerBase
    {
        /// <summary>
        /// Creates a new connection in every action, and each action disposes it through using, so
        /// no connection is shared between requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Called only after a write has gone through, so a failing audit call leaves the data
        /// change stored but makes the action answer 500.
        /// </summary>
        private readonly IAuditService _auditService;

        /// <summary>
        /// Both dependencies come from dependency injection and are stored without checks.
        /// </summary>
        public OwnFleetBudgetController(
            DbConnectionFactory dbConnectionFactory,
            IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// Retrieves a list of budget years that have records in the database.
        /// </summary>
        [HttpGet("years")]
        public async Task<IActionResult> GetYears([FromQuery] int? costCode = null)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Years of 2000 or below are never listed.
                string sql = "SELECT DISTINCT yearno FROM budgets_ownfleet WHERE yearno > 2000";
                // The cost-code filter is appended only when one is given; otherwise years from
                // every cost code, -1 included, are returned, and the null CostCode parameter is
                // simply not referenced by the SQL.
                if (costCode.HasValue)
                {
                    sql += " AND costcode = @CostCode";
                }
                sql += " ORDER BY yearno DESC";

                // SQL already returns the years distinct and descending, but the order is rebuilt
                // below after the fallback years are merged in.
                var years = (await connection.QueryAsync<int>(sql, new { CostCode = costCode })).ToList();

                // Ensure we always provide fallback years: Prev, Current, Next
                int currentYear = DateTime.Now.Year;
                // The set removes duplicates, so a stored year that is also a fallback appears
                // once; with stored years {current, current-3} the result is current+1, current,
                // current-1, current-3, taken from the server's local clock.
                var allYears = new HashSet<int>(years);
                allYears.Add(currentYear - 1);
                allYears.Add(currentYear);
                allYears.Add(currentYear + 1);

                // Sorted again because a HashSet has no defined order.
                var sortedYears = allYears.OrderByDescending(y => y).ToList();
                return Ok(sortedYears);
            }
            catch (Exception ex)
            {
                // Any failure, a connection failure included, becomes 500 with the exception
                // message in details.
                return StatusCode(500, new { error = "Failed to load budget years", details = ex.Message });
            }
        }

        /// <summary>
        /// Retrieves Cost Group / Category lookups joined with current truck fleet distribution.
        /// </summary>
        [HttpGet("categories")]
        [HttpGet("cost-groups")]
        public async Task<IActionResult> GetCategories([FromQuery] int? year = null)
        {
            try
            {
                // The year only drives the HasBudgetRecorded flags; the group list and truck
                // counts do not depend on it.
                int targetYear = year ?? DateTime.Now.Year;

                using var connection = _dbConnectionFactory.CreateConnection();

                // The truck filters sit in the ON clause, so groups with no matching trucks are
                // kept and COUNT of the NULL registration gives 0. Code -1 is excluded because the
                // synthetic overall entry below uses it, and suspended groups or groups with blank
                // descriptions are left out.
                string groupsSql = @"
                    SELECT 
                        cg.CODE AS CostCode,
                        cg.DESCRIPTION AS CategoryName,
                        COALESCE(cg.DESCRIPTION, '') AS Description,
                        COUNT(t.REGISTRATIONO) AS TruckCount
                    FROM costgroups cg
                    LEFT JOIN truckinfo t ON t.COSTGROUP = cg.CODE AND t.CRNUMBER = '999999' AND COALESCE(t.SUSPENDED, 'N') != 'Y'
                    WHERE COALESCE(cg.SUSPENDED, 'N') != 'Y'
                      AND cg.CODE != -1
                      AND cg.DESCRIPTION IS NOT NULL AND TRIM(cg.DESCRIPTION) <> ''
                    GROUP BY cg.CODE, cg.DESCRIPTION
                    ORDER BY cg.CODE ASC";

                // Dapper maps the column aliases onto CategoryLookupDto properties;
                // HasBudgetRecorded has no column and stays false until set below.
                var groups = (await connection.QueryAsync<CategoryLookupDto>(groupsSql)).ToList();

                // Uses the same truck filter as the join but no cost-group condition, so it also
                // counts trucks whose group is suspended or missing from costgroups and can exceed
                // the sum of the group counts.
                string totalSql = "SELECT COUNT(*) FROM truckinfo WHERE CRNUMBER = '999999' AND COALESCE(SUSPENDED, 'N') != 'Y'";
                int totalTrucks = await connection.ExecuteScalarAsync<int>(totalSql);

                string existingBudgetsSql = "SELECT DISTINCT costcode FROM budgets_ownfleet WHERE yearno = @Year";
                // A set of every cost code with at least one row in the target year, used for the
                // flags below.
                var existingCodes = new HashSet<int>(await connection.QueryAsync<int>(existingBudgetsSql, new { Year = targetYear }));

                // The overall entry is always first; its flag is true only when rows are stored
                // under -1 itself, not when some group has rows.
                var response = new List<CategoryLookupDto>
                {
                    new CategoryLookupDto
                    {
                        CostCode = -1,
                        CategoryName = "All Cost Groups (Overall Fleet)",
                        Description = "Consolidated Own Fleet Budget across all cost groups",
                        TruckCount = totalTrucks,
                        HasBudgetRecorded = existingCodes.Contains(-1)
                    }
                };

                // The mapped DTOs are updated in place and appended in the SQL order, ascending by
                // code.
                foreach (var group in groups)
                {
                    group.HasBudgetRecorded = existingCodes.Contains(group.CostCode);
                    response.Add(group);
                }

                return Ok(response);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to fetch cost groups", details = ex.Message });
            }
        }

        /// <summary>
        /// Retrieves cost group summary statistics for budget dashboards.
        /// </summary>
        [HttpGet("categories-summary")]
        [HttpGet("cost-groups-summary")]
        public async Task<IActionResult> GetCategoriesSummary([FromQuery] int? year = null)
        {
            try
            {
                // Defaults to the server's current year when no year is given.
                int targetYear = year ?? DateTime.Now.Year;

                using var connection = _dbConnectionFactory.CreateConnection();

                // Same group query as GetCategories, without the Description column.
                string groupsSql = @"
                    SELECT 
                        cg.CODE AS CostCode,
                        cg.DESCRIPTION AS CategoryName,
                        COUNT(t.REGISTRATIONO) AS TruckCount
                    FROM costgroups cg
                    LEFT JOIN truckinfo t ON t.COSTGROUP = cg.CODE AND t.CRNUMBER = '999999' AND COALESCE(t.SUSPENDED, 'N') != 'Y'
                    WHERE COALESCE(cg.SUSPENDED, 'N') != 'Y'
                      AND cg.CODE != -1
                      AND cg.DESCRIPTION IS NOT NULL AND TRIM(cg.DESCRIPTION) <> ''
                    GROUP BY cg.CODE, cg.DESCRIPTION
                    ORDER BY cg.CODE ASC";

                // TotalRevenue and the other budget figures have no column here and keep their
                // zero defaults unless filled below.
                var groups = (await connection.QueryAsync<CategorySummaryItemDto>(groupsSql)).ToList();

                string totalSql = "SELECT COUNT(*) FROM truckinfo WHERE CRNUMBER = '999999' AND COALESCE(SUSPENDED, 'N') != 'Y'";
                // The overall card's truck count uses the fleet-wide filter, as in GetCategories.
                int totalTrucks = await connection.ExecuteScalarAsync<int>(totalSql);

                // Fetch current budget summaries per cost code for target year
                string budgetSumSql = @"
                    SELECT 
                        costcode AS CostCode,
                        SUM(revenuetotal) AS TotalRevenue,
                        SUM(surplustotal) AS TotalSurplus,
                        AVG(dayaveragetotal) AS AvgDailySurplus,
                        COUNT(*) AS RecordedMonthsCount
                    FROM budgets_ownfleet
                    WHERE yearno = @Year
                    GROUP BY costcode";

                // GROUP BY costcode makes each CostCode unique, so ToDictionary below never meets
                // a duplicate key; SUM gives NULL when every value is NULL, which is why the null
                // checks follow.
                var budgetSumsList = await connection.QueryAsync<dynamic>(budgetSumSql, new { Year = targetYear });
                var budgetSumsDict = budgetSumsList.ToDictionary(
                    x => (int)x.CostCode,
                    x => x
                );

                // 366 in a leap year, otherwise 365; the > 0 guards below therefore always take
                // the division branch.
                int daysInTargetYear = DateTime.IsLeapYear(targetYear) ? 366 : 365;

                var response = new List<CategorySummaryItemDto>();

                // Add global fleet card
                var globalItem = new CategorySummaryItemDto
                {
                    CostCode = -1,
                    CategoryName = "All Cost Groups (Overall Fleet)",
                    TruckCount = totalTrucks
                };

                // The overall card reads only rows stored under -1 and does not add up the group
                // rows. Without them it keeps zeros. Example: revenue 500000 and surplus 120000
                // give projected fuel 380000 and, in a 365-day year, a daily surplus of 120000/365
                // = 328.77.
                if (budgetSumsDict.TryGetValue(-1, out var summaryObj))
                {
                    globalItem.TotalRevenue = summaryObj.TotalRevenue != null ? (decimal)summaryObj.TotalRevenue : 0;
                    globalItem.TotalSurplus = summaryObj.TotalSurplus != null ? (decimal)summaryObj.TotalSurplus : 0;
                    // Clamped at zero, so a surplus larger than revenue gives 0 instead of a
                    // negative fuel figure.
                    globalItem.TotalProjectedFuel = Math.Max(0, globalItem.TotalRevenue - globalItem.TotalSurplus);
                    // The daily average spreads the year's surplus over every day of the year,
                    // however many months have rows.
                    globalItem.AvgDailySurplus = daysInTargetYear > 0 ? Math.Round(globalItem.TotalSurplus / daysInTargetYear, 2) : 0;
                    // The number of stored rows for this cost code and year.
                    globalItem.RecordedMonthsCount = (int)summaryObj.RecordedMonthsCount;
                }

                response.Add(globalItem);

                foreach (var group in groups)
                {
                    // Groups without rows in the target year keep zero totals and a
                    // RecordedMonthsCount of 0.
                    if (budgetSumsDict.TryGetValue(group.CostCode, out var sumObj))
                    {
                        group.TotalRevenue = sumObj.TotalRevenue != null ? (decimal)sumObj.TotalRevenue : 0;
                        group.TotalSurplus = sumObj.TotalSurplus != null ? (decimal)sumObj.TotalSurplus : 0;
                        group.TotalProjectedFuel = Math.Max(0, group.TotalRevenue - group.TotalSurplus);
                        group.AvgDailySurplus = daysInTargetYear > 0 ? Math.Round(group.TotalSurplus / daysInTargetYear, 2) : 0;
                        group.RecordedMonthsCount = (int)sumObj.RecordedMonthsCount;
                    }

                    response.Add(group);
                }

                // The same list is returned under both the categories and the costGroups keys.
                return Ok(new
                {
                    year = targetYear,
                    totalDaysInYear = daysInTargetYear,
                    categories = response,
                    costGroups = response // backward compatibility
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to fetch cost groups summary", details = ex.Message });
            }
        }

        /// <summary>
        /// Retrieves monthly budget configuration records for the 12 months of a specified year.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetBudget([FromQuery] int? year, [FromQuery] int costCode = -1)
        {
            try
            {
                // Defaults to the server's current year; costCode defaults to -1, the overall
                // fleet.
                int targetYear = year ?? DateTime.Now.Year;

                using var connection = _dbConnectionFactory.CreateConnection();

                // This fallback name stays when the cost group lookup finds nothing.
                string actualCategoryName = costCode == -1 ? "All Cost Groups (Overall Fleet)" : $"Cost Group {costCode}";
                int truckCount = 0;

                // For -1 the truck count covers the whole fleet with the same filter used
                // elsewhere.
                if (costCode == -1)
                {
                    truckCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM truckinfo WHERE CRNUMBER = '999999' AND COALESCE(SUSPENDED, 'N') != 'Y'");
                }
                else
                {
                    // If no costgroups row has this code, no row comes back and groupRecord is
                    // null, leaving the fallback name and a count of 0. Unlike the lookup lists,
                    // suspended groups are not filtered out here.
                    var groupRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        @"SELECT cg.DESCRIPTION, COUNT(t.REGISTRATIONO) AS TruckCount
                          FROM costgroups cg
                          LEFT JOIN truckinfo t ON t.COSTGROUP = cg.CODE AND t.CRNUMBER = '999999' AND COALESCE(t.SUSPENDED, 'N') != 'Y'
                          WHERE cg.CODE = @CostCode
                          GROUP BY cg.DESCRIPTION",
                        new { CostCode = costCode });

                    if (groupRecord != null)
                    {
                        // A NULL description falls back to the generated name.
                        actualCategoryName = (string)groupRecord.DESCRIPTION ?? $"Cost Group {costCode}";
                        // Convert.ToInt32 accepts whichever integer type the provider returns for
                        // COUNT.
                        truckCount = Convert.ToInt32(groupRecord.TruckCount ?? 0);
                    }
                }

                string sql = @"
                    SELECT 
                        monthno AS MonthNo,
                        yearno AS YearNo,
                        costcode AS CostCode,
                        revenuetotal AS RevenueTotal,
                        surplustotal AS SurplusTotal,
                        dayaveragetotal AS DayAverageTotal,
                        dayfirstwarning AS DayFirstWarning,
                        daysecondwarning AS DaySecondWarning
                    FROM budgets_ownfleet
                    WHERE yearno = @Year AND costcode = @CostCode
                    ORDER BY monthno ASC";

                // Maps by the column aliases; the display fields are filled in the loop below.
                var monthlyRecords = await connection.QueryAsync<MonthlyBudgetDto>(sql, new { Year = targetYear, CostCode = costCode });

                // Convert to dictionary for quick month look-up
                var recordsDict = monthlyRecords.ToDictionary(r => r.MonthNo, r => r);

                // Fill complete year grid 1..12 (missing months filled with zeros)
                var completeMonths = new List<MonthlyBudgetDto>();
                // Built from the month lengths, so it ends at 365 or 366.
                int totalDaysInYear = 0;

                // Always yields 12 entries in month order, so callers get a full grid even for a
                // year with no rows.
                for (int m = 1; m <= 12; m++)
                {
                    // Gives 29 for February in a leap year.
                    int daysInMonth = DateTime.DaysInMonth(targetYear, m);
                    totalDaysInYear += daysInMonth;

                    // Names follow the server's current culture, so their language changes with
                    // it.
                    string mName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m);
                    string mShortName = CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(m);

                    // Stored rows are reused with their display fields filled in; IsRecorded tells
                    // the caller which months exist in the table.
                    if (recordsDict.TryGetValue(m, out var record))
                    {
                        record.MonthName = mName;
                        record.MonthShortName = mShortName;
                        record.DaysInMonth = daysInMonth;
                        record.IsRecorded = true;
                        completeMonths.Add(record);
                    }
                    else
                    {
                        // The zero row exists only in the response and is not written to the
                        // table.
                        completeMonths.Add(new MonthlyBudgetDto
                        {
                            MonthNo = m,
                            YearNo = targetYear,
                            CostCode = costCode,
                            MonthName = mName,
                            MonthShortName = mShortName,
                            DaysInMonth = daysInMonth,
                            RevenueTotal = 0,
                            SurplusTotal = 0,
                            DayAverageTotal = 0,
                            DayFirstWarning = 0,
                            DaySecondWarning = 0,
                            IsRecorded = false
                        });
                    }
                }

                // Calculate summary statistics across the year
                decimal totalRevenue = completeMonths.Sum(m => m.RevenueTotal);
                // The zero months add nothing, so the sums equal the sums over the stored months.
                decimal totalSurplus = completeMonths.Sum(m => m.SurplusTotal);
                // Each month is clamped before summing: months (revenue 1000, surplus 200) and
                // (500, 700) give 800 + 0 = 800, not 600.
                decimal totalFuelCost = completeMonths.Sum(m => m.ProjectedFuelCost);

                // Always divides by 12, whatever number of months is stored: three months with
                // 1200 total surplus give 100.
                decimal avgMonthlySurplus = totalSurplus / 12.0m;
                // Per calendar day: 36500 in a 365-day year gives 100.
                decimal avgDailySurplus = totalDaysInYear > 0 ? (totalSurplus / totalDaysInYear) : 0;
                // Zero when revenue is zero or negative, so nothing is divided by zero; surplus
                // 250 on revenue 1000 gives 25.00.
                decimal overallMarginPerc = totalRevenue > 0 ? Math.Round((totalSurplus / totalRevenue) * 100.0m, 2) : 0;

                // Only the two averages are rounded here; the totals are passed through unrounded.
                var response = new YearBudgetResponseDto
                {
                    Year = targetYear,
                    CostCode = costCode,
                    CategoryName = actualCategoryName,
                    TruckCount = truckCount,
                    Months = completeMonths,
                    TotalRevenue = totalRevenue,
                    TotalSurplus = totalSurplus,
                    TotalProjectedFuel = totalFuelCost,
                    AvgMonthlySurplus = Math.Round(avgMonthlySurplus, 2),
                    AvgDailySurplus = Math.Round(avgDailySurplus, 2),
                    OverallSurplusMarginPerc = overallMarginPerc,
                    TotalDaysInYear = totalDaysInYear
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                // Failures end up here with the exception message as details.
                return StatusCode(500, new { error = "Failed to fetch own fleet budget", details = ex.Message });
            }
        }

        /// <summary>
        /// Saves or updates a single month's budget configuration.
        /// </summary>
        [HttpPost("save-month")]
        public async Task<IActionResult> SaveMonth([FromBody] SaveMonthBudgetRequest request)
        {
            // Rejects a missing body, months outside 1..12 and years below 2000; any cost code is
            // accepted.
            if (request == null || request.MonthNo < 1 || request.MonthNo > 12 || request.YearNo < 2000)
            {
                return BadRequest(new { error = "Invalid month or year parameters" });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Check if record exists for logging
                string checkSql = @"
                    SELECT * FROM budgets_ownfleet 
                    WHERE monthno = @MonthNo AND yearno = @YearNo AND costcode = @CostCode LIMIT 1";
                
                // Read before the upsert to capture the previous values for the audit entry and to
                // choose CREATE or UPDATE; the read and the write are separate statements without
                // a transaction.
                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(checkSql, new { 
                    MonthNo = request.MonthNo, 
                    YearNo = request.YearNo, 
                    CostCode = request.CostCode 
                });

                // When the insert collides with a unique or primary key of the table, the listed
                // columns are overwritten instead, and VALUES(col) refers to the value the insert
                // tried to write; the key columns stay as they are.
                string upsertSql = @"
                    INSERT INTO budgets_ownfleet (
                        monthno, yearno, costcode, 
                        revenuetotal, surplustotal, dayaveragetotal, 
                        dayfirstwarning, daysecondwarning
                    )
                    VALUES (
                        @MonthNo, @YearNo, @CostCode,
                        @RevenueTotal, @SurplusTotal, @DayAverageTotal,
                        @DayFirstWarning, @DaySecondWarning
                    )
                    ON DUPLICATE KEY UPDATE
                        revenuetotal = VALUES(revenuetotal),
                        surplustotal = VALUES(surplustotal),
                        dayaveragetotal = VALUES(dayaveragetotal),
                        dayfirstwarning = VALUES(dayfirstwarning),
                        daysecondwarning = VALUES(daysecondwarning);";

                // Dapper binds each @ parameter from the request property of the same name.
                await connection.ExecuteAsync(upsertSql, request);

                // Log audit trail
                await _auditService.LogAsync(
                    entityName: "OwnFleetBudget",
                    entityId: $"{request.YearNo}-{request.MonthNo.ToString().PadLeft(2, '0')}",
                    action: existing == null ? "CREATE" : "UPDATE",
                    httpContext: HttpContext,
                    preChangeValues: existing,
                    postChangeValues: request,
                    details: $"Updated Own Fleet Budget for {CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(request.MonthNo)} {request.YearNo} (Revenue: {request.RevenueTotal:N2}, Surplus: {request.SurplusTotal:N2})"
                );

                // Reached only after both the write and the audit call succeed. The audit entityId
                // is the year plus the zero-padded month, so month 3 of year Y becomes "Y-03".
                return Ok(new { message = "Month budget saved successfully" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to save month budget", details = ex.Message });
            }
        }

        /// <summary>
        /// Saves a complete year's budget configuration (grids all 12 months at once).
        /// </summary>
        [HttpPost("save-year")]
        public async Task<IActionResult> SaveYear([FromBody] SaveYearBudgetRequest request)
        {
            // Requires a body, a year of at least 2000, at least one month, and every non-null
            // month within 1..12. Fewer than 12 months are allowed and only the months sent are
            // written. A repeated month is not rejected; its later entry wins because the upserts
            // run in list order.
            if (request == null || request.YearNo < 2000 || request.Months == null || request.Months.Count == 0
                || request.Months.Any(m => m != null && (m.MonthNo < 1 || m.MonthNo > 12)))
            {
                return BadRequest(new { error = "Invalid year budget data" });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // BeginTransaction needs an open connection; the check covers a factory that hands
                // out either an open or a closed one.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                // Disposing the transaction without Commit rolls it back, so an exception on any
                // month leaves none of this request's rows written.
                using var transaction = connection.BeginTransaction();

                string upsertSql = @"
                    INSERT INTO budgets_ownfleet (
                        monthno, yearno, costcode, 
                        revenuetotal, surplustotal, dayaveragetotal, 
                        dayfirstwarning, daysecondwarning
                    )
                    VALUES (
                        @MonthNo, @YearNo, @CostCode,
                        @RevenueTotal, @SurplusTotal, @DayAverageTotal,
                        @DayFirstWarning, @DaySecondWarning
                    )
                    ON DUPLICATE KEY UPDATE
                        revenuetotal = VALUES(revenuetotal),
                        surplustotal = VALUES(surplustotal),
                        dayaveragetotal = VALUES(dayaveragetotal),
                        dayfirstwarning = VALUES(dayfirstwarning),
                        daysecondwarning = VALUES(daysecondwarning);";

                // The body-level YearNo and CostCode overwrite each month's own values, and
                // passing the transaction makes every statement part of it.
                foreach (var month in request.Months)
                {
                    month.YearNo = request.YearNo;
                    month.CostCode = request.CostCode;
                    await connection.ExecuteAsync(upsertSql, month, transaction);
                }

                // Committed before the audit call, so an audit failure does not undo the saved
                // months.
                transaction.Commit();

                // Log batch audit
                await _auditService.LogAsync(
                    entityName: "OwnFleetBudget",
                    entityId: request.YearNo.ToString(),
                    action: "BATCH_UPDATE",
                    httpContext: HttpContext,
                    preChangeValues: null,
                    postChangeValues: new { YearNo = request.YearNo, CostCode = request.CostCode, MonthsCount = request.Months.Count },
                    details: $"Saved 12-month Own Fleet Budget for Year {request.YearNo}"
                );

                // The reported count is the number of entries in the request.
                return Ok(new { message = $"Budget for {request.YearNo} saved successfully ({request.Months.Count} months)" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to save year budget", details = ex.Message });
            }
        }

        /// <summary>
        /// Copies budget configuration from a source year to a target year with an optional inflation/percentage adjustment.
        /// </summary>
        [HttpPost("copy-year")]
        public async Task<IActionResult> CopyYear([FromBody] CopyYearBudgetRequest request)
        {
            // Both years must be at least 2000.
            if (request == null || request.SourceYear < 2000 || request.TargetYear < 2000)
            {
                return BadRequest(new { error = "Invalid source or target year" });
            }

            // Rejected even when the source and target cost codes differ.
            if (request.SourceYear == request.TargetYear)
            {
                return BadRequest(new { error = "Source and target years must be different" });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // The source is read under CostCode and written under TargetCostCode, so a copy
                // can also move a budget to another cost group.
                string sourceSql = @"
                    SELECT * FROM budgets_ownfleet 
                    WHERE yearno = @SourceYear AND costcode = @CostCode
                    ORDER BY monthno ASC";

                var sourceBudgets = (await connection.QueryAsync<MonthlyBudgetDto>(sourceSql, new { SourceYear = request.SourceYear, CostCode = request.CostCode })).ToList();

                // An empty source gives 400 and nothing is written.
                if (sourceBudgets.Count == 0)
                {
                    return BadRequest(new { error = $"No budget data found for source year {request.SourceYear}" });
                }

                // A percentage of 5 gives 1.05, -10 gives 0.90, and -100 gives 0, which zeroes
                // every copied value.
                decimal multiplier = 1.0m + (request.PercentageIncrease / 100.0m);

                // Opened explicitly because the transaction below needs an open connection.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                using var transaction = connection.BeginTransaction();

                string upsertSql = @"
                    INSERT INTO budgets_ownfleet (
                        monthno, yearno, costcode, 
                        revenuetotal, surplustotal, dayaveragetotal, 
                        dayfirstwarning, daysecondwarning
                    )
                    VALUES (
                        @MonthNo, @YearNo, @CostCode,
                        @RevenueTotal, @SurplusTotal, @DayAverageTotal,
                        @DayFirstWarning, @DaySecondWarning
                    )
                    ON DUPLICATE KEY UPDATE
                        revenuetotal = VALUES(revenuetotal),
                        surplustotal = VALUES(surplustotal),
                        dayaveragetotal = VALUES(dayaveragetotal),
                        dayfirstwarning = VALUES(dayfirstwarning),
                        daysecondwarning = VALUES(daysecondwarning);";

                int targetCostCode = request.TargetCostCode;

                // Only months present in the source are written. Target months with no source row
                // are left as they are, and target rows for copied months are overwritten by the
                // upsert.
                foreach (var source in sourceBudgets)
                {
                    // Month length comes from the target year, so a February copied from a leap
                    // year into a common year is divided by 28.
                    int daysInTargetMonth = DateTime.DaysInMonth(request.TargetYear, source.MonthNo);
                    // Scaled and then rounded to two places: 1234.56 × 1.05 = 1296.288, stored as
                    // 1296.29.
                    decimal adjustedRevenue = Math.Round(source.RevenueTotal * multiplier, 2);
                    decimal adjustedSurplus = Math.Round(source.SurplusTotal * multiplier, 2);
                    // The daily average is worked out again from the adjusted surplus rather than
                    // scaled: 3100 over a 31-day month gives 100.00.
                    decimal adjustedDailyAvg = daysInTargetMonth > 0 ? Math.Round(adjustedSurplus / daysInTargetMonth, 2) : 0;
                    // Both warning thresholds use the same multiplier as revenue and surplus.
                    decimal adjustedFirstWarning = Math.Round(source.DayFirstWarning * multiplier, 2);
                    decimal adjustedSecondWarning = Math.Round(source.DaySecondWarning * multiplier, 2);

                    // Property names match the @ placeholders of the shared upsert.
                    var runParams = new
                    {
                        MonthNo = source.MonthNo,
                        YearNo = request.TargetYear,
                        CostCode = targetCostCode,
                        RevenueTotal = adjustedRevenue,
                        SurplusTotal = adjustedSurplus,
                        DayAverageTotal = adjustedDailyAvg,
                        DayFirstWarning = adjustedFirstWarning,
                        DaySecondWarning = adjustedSecondWarning
                    };

                    // Runs inside the transaction, so a failure rolls back every month of this
                    // copy.
                    await connection.ExecuteAsync(upsertSql, runParams, transaction);
                }

                // Committed before the audit, as in SaveYear.
                transaction.Commit();

                // The custom format shows the sign explicitly: 5 prints as +5, -2.5 as -2.5 and 0
                // as 0.
                await _auditService.LogAsync(
                    entityName: "OwnFleetBudget",
                    entityId: $"{request.TargetYear}",
                    action: "COPY",
                    httpContext: HttpContext,
                    preChangeValues: null,
                    postChangeValues: request,
                    details: $"Copied Own Fleet Budget from {request.SourceYear} to {request.TargetYear} with adjustment of {request.PercentageIncrease:+#0.##;-#0.##;0}%"
                );

                return Ok(new { message = $"Successfully copied budget from {request.SourceYear} to {request.TargetYear} with {request.PercentageIncrease}% adjustment" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to copy year budget", details = ex.Message });
            }
        }

        /// <summary>
        /// Deletes a specific month's budget configuration record.
        /// </summary>
        [HttpDelete("{year}/{month}")]
        public async Task<IActionResult> DeleteMonth(int year, int month, [FromQuery] int costCode = -1)
        {
            // Same bounds as the save actions.
            if (year < 2000 || month < 1 || month > 12)
            {
                return BadRequest(new { error = "Invalid year or month parameters" });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Removes only the row for this cost code; without a costCode query value the call
                // targets the overall-fleet row under -1.
                string sql = "DELETE FROM budgets_ownfleet WHERE yearno = @Year AND monthno = @Month AND costcode = @CostCode";
                int rowsAffected = await connection.ExecuteAsync(sql, new { Year = year, Month = month, CostCode = costCode });

                // An audit entry is written only when a row was removed.
                if (rowsAffected > 0)
                {
                    await _auditService.LogAsync(
                        entityName: "OwnFleetBudget",
                        entityId: $"{year}-{month.ToString().PadLeft(2, '0')}",
                        action: "DELETE",
                        httpContext: HttpContext,
                        preChangeValues: null,
                        postChangeValues: null,
                        details: $"Deleted/Reset Own Fleet Budget for {CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month)} {year}"
                    );
                }

                // Answers 200 even when nothing matched, so callers tell the cases apart by
                // rowsAffected.
                return Ok(new { message = "Month budget record removed successfully", rowsAffected });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to delete month budget", details = ex.Message });
            }
        }

        // ============================================================================
        // Models / DTOs
        // ============================================================================

        public class MonthlyBudgetDto
        {
            /// <summary>
            /// Filled by GetBudget through its column aliases and by CopyYear from SELECT *, where
            /// Dapper matches column names such as monthno to properties without regard to case.
            /// </summary>
            public int MonthNo { get; set; }
            public int YearNo { get; set; }
            /// <summary>
            /// The -1 default applies only to objects built without a cost code.
            /// </summary>
            public int CostCode { get; set; } = -1;
            /// <summary>
            /// MonthName, MonthShortName and DaysInMonth are not table columns; GetBudget fills
            /// them after mapping.
            /// </summary>
            public string MonthName { get; set; } = string.Empty;
            public string MonthShortName { get; set; } = string.Empty;
            public int DaysInMonth { get; set; }
            public decimal RevenueTotal { get; set; }
            public decimal SurplusTotal { get; set; }
            public decimal DayAverageTotal { get; set; }
            public decimal DayFirstWarning { get; set; }
            public decimal DaySecondWarning { get; set; }

            // Derived Dashboard Calculated Fields
            public decimal ProjectedFuelCost => Math.Max(0, RevenueTotal - SurplusTotal);

            /// <summary>
            /// Zero when revenue is not positive; surplus 300 on revenue 1200 gives 25.00.
            /// </summary>
            public decimal SurplusMarginPerc => RevenueTotal > 0
                ? Math.Round((SurplusTotal / RevenueTotal) * 100.0m, 2)
                : 0;

            /// <summary>
            /// False on zero-filled months built in GetBudget, set to true for months read from the
            /// table.
            /// </summary>
            public bool IsRecorded { get; set; } = false;
        }

        /// <summary>
        /// Response of GetBudget: twelve month rows plus totals worked out from them.
        /// </summary>
        public class YearBudgetResponseDto
        {
            public int Year { get; set; }
            public int CostCode { get; set; } = -1;
            public string CategoryName { get; set; } = "All Cost Groups (Overall Fleet)";
            public string CostGroupName { get; set; } = "All Cost Groups (Overall Fleet)"; // Legacy alias to prevent breaking existing UI code
            public int TruckCount { get; set; }

            /// <summary>
            /// GetBudget always fills this with exactly 12 months.
            /// </summary>
            public List<MonthlyBudgetDto> Months { get; set; } = new List<MonthlyBudgetDto>();

            // Dashboard Summary Totals
            public decimal TotalRevenue { get; set; }
            public decimal TotalSurplus { get; set; }
            public decimal TotalProjectedFuel { get; set; }
            public decimal AvgMonthlySurplus { get; set; }
            public decimal AvgDailySurplus { get; set; }
            public decimal OverallSurplusMarginPerc { get; set; }
            /// <summary>
            /// 365 or 366, summed from the month lengths.
            /// </summary>
            public int TotalDaysInYear { get; set; }
        }

        /// <summary>
        /// Row shape of the cost-group lookup; Dapper maps the SQL aliases to the settable
        /// properties.
        /// </summary>
        public class CategoryLookupDto
        {
            public int CostCode { get; set; }
            public string CategoryName { get; set; } = string.Empty;
            /// <summary>
            /// Computed mirror of CategoryName; it is serialized but has no setter, so it is not
            /// mapped from SQL.
            /// </summary>
            public string CostGroupName => CategoryName; // Alias
            /// <summary>
            /// The lookup query only keeps groups with a non-blank description, so this matches
            /// CategoryName there.
            /// </summary>
            public string Description { get; set; } = string.Empty;
            public int TruckCount { get; set; }
            /// <summary>
            /// Set after mapping from the set of cost codes that have rows in the requested year.
            /// </summary>
            public bool HasBudgetRecorded { get; set; }
        }

        /// <summary>
        /// Row shape of the summary list; the budget totals keep their zero defaults for groups
        /// without rows.
        /// </summary>
        public class CategorySummaryItemDto
        {
            public int CostCode { get; set; }
            public string CategoryName { get; set; } = string.Empty;
            public string CostGroupName => CategoryName; // Alias
            public int TruckCount { get; set; }

            public decimal TotalRevenue { get; set; }
            public decimal TotalSurplus { get; set; }
            public decimal TotalProjectedFuel { get; set; }
            public decimal AvgDailySurplus { get; set; }
            /// <summary>
            /// Number of stored rows for the cost code in the year.
            /// </summary>
            public int RecordedMonthsCount { get; set; }

            /// <summary>
            /// Computed from the year totals, so the overall card and each group get their own
            /// margin; zero when revenue is not positive.
            /// </summary>
            public decimal SurplusMarginPerc => TotalRevenue > 0
                ? Math.Round((TotalSurplus / TotalRevenue) * 100.0m, 2)
                : 0;
        }

        /// <summary>
        /// Body of SaveMonth and also the element type of SaveYear's month list, where YearNo and
        /// CostCode are overwritten by the outer request.
        /// </summary>
        public class SaveMonthBudgetRequest
        {
            public int MonthNo { get; set; }
            public int YearNo { get; set; }
            /// <summary>
            /// Defaults to the overall-fleet code when the body omits it.
            /// </summary>
            public int CostCode { get; set; } = -1;
            public decimal RevenueTotal { get; set; }
            public decimal SurplusTotal { get; set; }
            public decimal DayAverageTotal { get; set; }
            public decimal DayFirstWarning { get; set; }
            public decimal DaySecondWarning { get; set; }
            public string? UserName { get; set; }
        }

        /// <summary>
        /// Body of SaveYear; its YearNo and CostCode apply to every month in the list.
        /// </summary>
        public class SaveYearBudgetRequest
        {
            public int YearNo { get; set; }
            public int CostCode { get; set; } = -1;
            public List<SaveMonthBudgetRequest> Months { get; set; } = new List<SaveMonthBudgetRequest>();
            public string? UserName { get; set; }
        }

        /// <summary>
        /// Body of CopyYear; CostCode selects the source rows and TargetCostCode the rows written.
        /// </summary>
        public class CopyYearBudgetRequest
        {
            public int SourceYear { get; set; }
            public int TargetYear { get; set; }
            public int CostCode { get; set; } = -1;
            public int TargetCostCode { get; set; } = -1;
            /// <summary>
            /// A percentage applied as 1 + value/100 to revenue, surplus and both warnings.
            /// </summary>
            public decimal PercentageIncrease { get; set; }
            public string? UserName { get; set; }
        }
    }
}
