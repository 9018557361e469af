/*
 * Serves list, save and delete endpoints for monthly maintenance budgets kept in the maintbudget
 * table, using Dapper on connections from DbConnectionFactory. Each action first reads the table's
 * column names from INFORMATION_SCHEMA. If budgetyear and budgetmonth are both present, it uses
 * those columns; otherwise it picks period, amount, user and date columns by substring matching.
 * Listing matches each budget to approved purchase order spend keyed as YYYYMM and derives
 * remaining amount, utilisation and a status, prorating the current month by day. Saving and
 * deleting first pass a permission check against workemail and then record each change through
 * IAuditService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Keeps no per-request state in fields; every action opens its own connection in a using
    /// declaration, so it is disposed when that action returns.
    /// </summary>
    [ApiController]
    [Route("api/maintenance-budget")]
    public class MaintenanceBudgetController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Receives an entity name, the period as the record key, an action word, the HttpContext
        /// and before/after values for every create, update and delete below.
        /// </summary>
        private readonly Services.IAuditService _auditService;

        public MaintenanceBudgetController(DbConnectionFactory dbConnectionFactory, Services.IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// Grants budget saving. A null or blank key is denied, and a fixed set of keys, compared
        /// trimmed and case-insensitively, is allowed without touching the database. Otherwise the
        /// result depends on the workemail table: without the access_setup_maint_budget column
        /// every key is allowed; with it, the first row whose code, email or name equals the key
        /// decides. Any exception yields false.
        /// </summary>
        private async Task<bool> CheckUserCanManageBudgetAsync(IDbConnection conn, string? userKey)
        {
            if (string.IsNullOrWhiteSpace(userKey)) return false;
            string u = userKey.Trim();
            if (string.Equals(u, "SUPPORT", System.StringComparison.OrdinalIgnoreCase) || 
                string.Equals(u, "support@vendor.example", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(u, "ADMIN", System.StringComparison.OrdinalIgnoreCase))
                return true;

            try
            {
                // Probes the current schema for the permission column so the lookup query below is
                // only sent when the column exists.
                int colCount = await conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND TABLE_NAME = 'workemail' 
                      AND COLUMN_NAME = 'access_setup_maint_budget'", commandTimeout: 30);

                if (colCount > 0)
                {
                    string sql = @"
                        SELECT COALESCE(access_setup_maint_budget, 1) AS Perm
                        FROM workemail 
                        WHERE SLNCODE = @User OR EMAIL = @User OR SLNNAME = @User
                        LIMIT 1";
                    // Matches the key against three different columns, so a user can be identified
                    // by code, email or display name; LIMIT 1 means the first match wins when
                    // several rows match.
                    dynamic? row = await conn.QueryFirstOrDefaultAsync<dynamic>(sql, new { User = u }, commandTimeout: 30);
                    // A key that matches no workemail row is denied here, unlike the delete check,
                    // which allows it.
                    if (row == null) return false;
                    // A NULL column value was already turned into 1 by COALESCE, so a user with no
                    // explicit setting is allowed; only trimmed, upper-cased Y, TRUE or 1 grant
                    // access, so "yes" or "2" deny.
                    string perm = Convert.ToString(row.Perm)?.Trim().ToUpper() ?? "1";
                    return perm == "Y" || perm == "TRUE" || perm == "1";
                }
                // Reached only when the permission column is absent, which allows every non-blank
                // key.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Grants budget deletion. Blank keys are denied and the same fixed keys are allowed. When
        /// access_delete_maint_budget exists, an explicit 0, N or FALSE denies. A key with no
        /// workemail row is allowed at once, and any other value continues to the manage check, so
        /// most users need both permissions. Exceptions yield false.
        /// </summary>
        private async Task<bool> CheckUserCanDeleteBudgetAsync(IDbConnection conn, string? userKey)
        {
            if (string.IsNullOrWhiteSpace(userKey)) return false;
            string u = userKey.Trim();
            if (string.Equals(u, "SUPPORT", System.StringComparison.OrdinalIgnoreCase) || 
                string.Equals(u, "support@vendor.example", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(u, "ADMIN", System.StringComparison.OrdinalIgnoreCase))
                return true;

            try
            {
                int colCount = await conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND TABLE_NAME = 'workemail' 
                      AND COLUMN_NAME = 'access_delete_maint_budget'", commandTimeout: 30);

                if (colCount > 0)
                {
                    string sql = @"
                        SELECT COALESCE(access_delete_maint_budget, 1) AS Perm
                        FROM workemail 
                        WHERE SLNCODE = @User OR EMAIL = @User OR SLNNAME = @User
                        LIMIT 1";
                    dynamic? row = await conn.QueryFirstOrDefaultAsync<dynamic>(sql, new { User = u }, commandTimeout: 30);
                    // Returns true directly, skipping the manage check, when no workemail row
                    // matches the key.
                    if (row == null) return true;
                    string perm = Convert.ToString(row.Perm)?.Trim().ToUpper() ?? "1";
                    // Only explicit negatives stop here; NULL became 1 through COALESCE, and
                    // values such as Y or other text fall through to the manage check.
                    if (perm == "0" || perm == "N" || perm == "FALSE")
                        return false;
                }

                // Fallback to manage budget check if standard deletion privilege is absent or grants access
                return await this.CheckUserCanManageBudgetAsync(conn, u);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists every budget row enriched with spend figures. Rows come from whichever maintbudget
        /// layout exists, and spend comes from approved purchase orders grouped by month. Both are
        /// joined in memory on the YYYYMM period.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetBudgets()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Fetch available columns from maintbudget to be safe during query construction
                System.Collections.Generic.IEnumerable<string> colsRaw = await connection.QueryAsync<string>(@"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND LOWER(TABLE_NAME) = 'maintbudget'", commandTimeout: 60);

                // Column names are lower-cased so every later Contains and equality test ignores
                // the database's casing. No columns means the table does not exist in the current
                // schema, and the action returns an empty array with 200 rather than an error.
                var colList = colsRaw.Select(c => c.ToLower()).ToList();
                if (colList.Count == 0)
                {
                    return Ok(new System.Collections.Generic.List<BudgetDto>());
                }

                // Both columns must be present to use the year/month layout; a table with only one
                // of them is handled by the substring-matching branch.
                bool hasYearMonth = colList.Contains("budgetyear") && colList.Contains("budgetmonth");

                // Approved purchase order spend per month
                string spentSql = @"
                    SELECT 
                        YEAR(COALESCE(j.JOBCARDDATE, p.approveddate, p.ORDERDATE)) AS YearVal,
                        MONTH(COALESCE(j.JOBCARDDATE, p.approveddate, p.ORDERDATE)) AS MonthVal,
                        COALESCE(SUM(p.TOTALCOSTEXCL), 0) AS TotalSpent
                    FROM purchorder p
                    LEFT JOIN jobcards j ON j.ORDERNO = p.ORDERNO AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                    WHERE p.approved = 'Y' AND COALESCE(j.JOBCARDDATE, p.approveddate, p.ORDERDATE) IS NOT NULL
                    GROUP BY YEAR(COALESCE(j.JOBCARDDATE, p.approveddate, p.ORDERDATE)), MONTH(COALESCE(j.JOBCARDDATE, p.approveddate, p.ORDERDATE));";

                // Keys are year * 100 + month, e.g. 2026 and 9 give 202609, the same shape as the
                // budget Period so the lookup below can match them.
                Dictionary<int, decimal> spentMap = new Dictionary<int, decimal>();
                // Errors from the spend query are swallowed, leaving the map empty; budgets then
                // still list, with zero spend and UNDER BUDGET status.
                try
                {
                    IEnumerable<dynamic> spentRows = await connection.QueryAsync<dynamic>(spentSql, commandTimeout: 30);
                    foreach (dynamic s in spentRows.ToList())
                    {
                        int spentYear = Convert.ToInt32(s.YearVal);
                        int spentMonth = Convert.ToInt32(s.MonthVal);
                        spentMap[spentYear * 100 + spentMonth] = Convert.ToDecimal(s.TotalSpent ?? 0);
                    }
                }
                catch
                {
                }

                string actualSql;
                if (hasYearMonth)
                {
                    // The period is computed in SQL as YYYYMM; AddedBy is always an empty string
                    // in this layout, and rows are newest first.
                    actualSql = @"
                        SELECT 
                            id AS Id,
                            (budgetyear * 100 + budgetmonth) AS Period,
                            budgetamount AS Budget,
                            '' AS AddedBy,
                            createdat AS DateAdded
                        FROM maintbudget
                        ORDER BY budgetyear DESC, budgetmonth DESC;";
                }
                else
                {
                    // FirstOrDefault tests columns in the order INFORMATION_SCHEMA returns them,
                    // so the first column meeting any condition wins, even when a later column is
                    // an exact match. Period falls back to id and amount to budgetamount. A
                    // missing user or date column yields an empty name, which makes the query
                    // select a literal placeholder. Id falls back to the period column.
                    string pCol = colList.FirstOrDefault(c => c == "period" || c.Contains("period") || c.Contains("ym") || c.Contains("yrmth") || c.Contains("fin")) ?? "id";
                    string bCol = colList.FirstOrDefault(c => c == "budget" || c == "budgetamount" || c == "amount" || c.Contains("amount") || c.Contains("amt") || (c.Contains("budget") && !c.Contains("year") && !c.Contains("month") && !c.Contains("period"))) ?? "budgetamount";
                    string uCol = colList.FirstOrDefault(c => c == "addedby" || c.Contains("added") || c.Contains("user") || c.Contains("by")) ?? "";
                    string dCol = colList.FirstOrDefault(c => c == "dateadded" || c.Contains("date") || c.Contains("time") || c.Contains("created")) ?? "";
                    string iCol = colList.FirstOrDefault(c => c == "id" || c.Contains("id")) ?? pCol;

                    // Column names come only from the schema listing and are backtick-quoted. Rows
                    // with a NULL amount are excluded, and ordering is by the raw period column
                    // value, descending.
                    actualSql = $@"
                        SELECT 
                            `{iCol}` AS Id,
                            `{pCol}` AS Period,
                            `{bCol}` AS Budget
                            {(!string.IsNullOrEmpty(uCol) ? ", `" + uCol + "` AS AddedBy" : ", '' AS AddedBy")}
                            {(!string.IsNullOrEmpty(dCol) ? ", `" + dCol + "` AS DateAdded" : ", NULL AS DateAdded")}
                        FROM maintbudget
                        WHERE `{bCol}` IS NOT NULL
                        ORDER BY `{pCol}` DESC";
                }

                IEnumerable<dynamic> rawBudgets = await connection.QueryAsync<dynamic>(actualSql, commandTimeout: 30);

                // Uses server local time, so the current-month proration changes at the server's
                // midnight and month boundary.
                DateTime testTime = DateTime.Now;
                int currYear = testTime.Year;
                int currMonth = testTime.Month;
                int currDay = testTime.Day;

                List<BudgetDto> list = new System.Collections.Generic.List<BudgetDto>();
                foreach (dynamic b in rawBudgets)
                {
                    // A NULL period becomes 0, which FormatPeriod shows as "0" and which matches
                    // no spend key.
                    int period = Convert.ToInt32(b.Period ?? 0);
                    string periodFormatted = FormatPeriod(period);

                    decimal budgetAmt = Convert.ToDecimal(b.Budget ?? 0m);
                    decimal totalSpent = spentMap.ContainsKey(period) ? spentMap[period] : 0m;
                    decimal remaining = budgetAmt - totalSpent;
                    // Spend as a share of the full month budget to one decimal, e.g. 8500 spent of
                    // 10000 gives 85.0; a zero or negative budget gives 0 instead of dividing.
                    decimal spentPercentage = budgetAmt > 0 ? Math.Round((totalSpent / budgetAmt) * 100, 1) : 0m;
                    decimal toDateBudget = budgetAmt;
                    decimal toDateUtilization = spentPercentage;
                    string status = "UNDER BUDGET";

                    {
                        // Splits YYYYMM back into parts, e.g. 202609 gives month 9 and year 2026.
                        int m = period % 100;
                        int y = period / 100;
                        if (y == currYear && m == currMonth)
                        {
                            // For the current month the budget is prorated by elapsed days, e.g.
                            // 31000 in a 31-day month on day 10 gives 10000.00. Spending 9000 then
                            // gives 90.0 utilisation.
                            int daysInMonth = DateTime.DaysInMonth(y, m);
                            toDateBudget = Math.Round((budgetAmt / daysInMonth) * currDay, 2);
                            toDateUtilization = toDateBudget > 0 ? Math.Round((totalSpent / toDateBudget) * 100, 1) : 0m;
                        }
                        else if (y > currYear || (y == currYear && m > currMonth))
                        {
                            // Future periods have no to-date budget yet, so they can never be over
                            // budget or near the limit. Past periods keep the full budget and
                            // spentPercentage.
                            toDateBudget = 0m;
                            toDateUtilization = 0m;
                        }
                    }

                    // OVER BUDGET needs a positive to-date budget that spend exceeds. Spend
                    // exactly equal to it is 100 percent, which is NEAR LIMIT. The band is 85 to
                    // 100 inclusive, and everything else, including a zero budget with spend,
                    // stays UNDER BUDGET.
                    if (totalSpent > toDateBudget && toDateBudget > 0)
                        status = "OVER BUDGET";
                    else if (toDateUtilization >= 85 && toDateUtilization <= 100)
                        status = "NEAR LIMIT";

                    list.Add(new BudgetDto
                    {
                        Id = Convert.ToInt32(b.Id ?? 0),
                        Period = period,
                        PeriodFormatted = periodFormatted,
                        Budget = budgetAmt,
                        TotalSpent = totalSpent,
                        Remaining = remaining,
                        SpentPercentage = spentPercentage,
                        ToDateBudget = toDateBudget,
                        ToDateUtilization = toDateUtilization,
                        Status = status,
                        AddedBy = Convert.ToString(b.AddedBy ?? "") ?? string.Empty,
                        DateAdded = b.DateAdded != null ? Convert.ToDateTime(b.DateAdded) : null
                    });
                }

                return Ok(list);
            }
            catch (System.Exception ex)
            {
                // Any failure outside the spend query returns 500 with the exception message
                // appended.
                return StatusCode(500, new { Message = "Failed to load maintenance budgets: " + ex.Message });
            }
        }

        /// <summary>
        /// Upserts the budget for one period: validates the body, checks the manage permission,
        /// then updates the matching row if one exists or inserts a new one, auditing either
        /// outcome.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "staff")]
        public async Task<IActionResult> SaveBudget([FromBody] SaveBudgetRequest request)
        {
            try
            {
                // The numeric range also rejects a missing body, since that is tested first;
                // 200001 to 209912 bounds the value as YYYYMM.
                if (request == null || request.Period < 200001 || request.Period > 209912)
                {
                    return BadRequest(new { Message = "Invalid financial period format. Expected YYYYMM (e.g. 202609)." });
                }

                int year = request.Period / 100;
                int month = request.Period % 100;
                // Rejects values inside the range whose last two digits are not a month, e.g.
                // 202613 or 202600.
                if (year < 2000 || year > 2099 || month < 1 || month > 12)
                {
                    return BadRequest(new { Message = "Invalid financial period format. Month must be between 01 and 12." });
                }

                if (request.Budget < 0)
                {
                    return BadRequest(new { Message = "Budget amount cannot be negative." });
                }

                using var connection = _dbConnectionFactory.CreateConnection();

                string? userKey = User.Identity?.Name;

                // Permission is checked before any schema read or write, so a denied user causes
                // no database change. Denial returns 403, not the framework's Forbid result.
                if (!await this.CheckUserCanManageBudgetAsync(connection, userKey))
                {
                    return StatusCode(403, new { Message = "Access Denied: You do not have authorization to save maintenance budgets." });
                }

                // Dynamically inspect maintbudget table columns
                IEnumerable<string> colsRaw = await connection.QueryAsync<string>(@"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND LOWER(TABLE_NAME) = 'maintbudget'", commandTimeout: 60);

                var colList = colsRaw.Select(c => c.ToLower()).ToList();
                bool hasYearMonth = colList.Contains("budgetyear") && colList.Contains("budgetmonth");

                // Used only in the audit's after-values; the year/month layout stores no user, and
                // the other layout writes userKey itself, which may be null.
                string addedBy = userKey ?? "ADMIN";
                if (hasYearMonth)
                {
                    int mYear = request.Period / 100;
                    int mMonth = request.Period % 100;

                    // Check if record exists
                    dynamic? existingYm = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT id AS Id, (budgetyear * 100 + budgetmonth) AS Period, budgetamount AS Budget FROM maintbudget WHERE budgetyear = @Year AND budgetmonth = @Month",
                        new { Year = mYear, Month = mMonth }, commandTimeout: 30);

                    if (existingYm != null)
                    {
                        // Changes only the amount; createdat keeps the original insert time.
                        await connection.ExecuteAsync("UPDATE maintbudget SET budgetamount = @Budget WHERE budgetyear = @Year AND budgetmonth = @Month",
                            new { Budget = request.Budget, Year = mYear, Month = mMonth }, commandTimeout: 30);

                        await _auditService.LogAsync("MaintenanceBudget", request.Period.ToString(), "UPDATE", HttpContext,
                            preChangeValues: existingYm,
                            postChangeValues: new { Period = request.Period, Budget = request.Budget, AddedBy = addedBy },
                            details: $"Updated Maintenance Budget for period {request.Period} ({FormatPeriod(request.Period)}) to R{request.Budget:N2}.");

                        return Ok(new { Message = $"Updated maintenance budget for period {request.Period} to R{request.Budget:N2}." });
                    }
                    else
                    {
                        // createdat is set by the database clock through NOW(), not the
                        // application server's time.
                        await connection.ExecuteAsync("INSERT INTO maintbudget (budgetyear, budgetmonth, budgetamount, createdat) VALUES (@Year, @Month, @Budget, NOW())",
                            new { Budget = request.Budget, Year = mYear, Month = mMonth }, commandTimeout: 30);

                        await _auditService.LogAsync("MaintenanceBudget", request.Period.ToString(), "CREATE", HttpContext,
                            preChangeValues: null,
                            postChangeValues: new { Period = request.Period, Budget = request.Budget, AddedBy = addedBy },
                            details: $"Created Maintenance Budget for period {request.Period} ({FormatPeriod(request.Period)}) of R{request.Budget:N2}.");

                        return Ok(new { Message = $"Created maintenance budget for period {request.Period} of R{request.Budget:N2}." });
                    }
                }
                else
                {
                    // Look up key columns
                    string pCol = colList.FirstOrDefault(c => c == "period" || c.Contains("period") || c.Contains("ym") || c.Contains("yrmth") || c.Contains("fin")) ?? "period";
                    string bCol = colList.FirstOrDefault(c => c == "budget" || c == "budgetamount" || c == "amount" || c.Contains("amount") || c.Contains("amt") || (c.Contains("budget") && !c.Contains("year") && !c.Contains("month") && !c.Contains("period"))) ?? "budget";
                    string uCol = colList.FirstOrDefault(c => c == "addedby" || c.Contains("added") || c.Contains("user") || c.Contains("by")) ?? "addedby";
                    string dCol = colList.FirstOrDefault(c => c == "dateadded" || c.Contains("date") || c.Contains("time") || c.Contains("created")) ?? "dateadded";

                    // Check if record exists
                    int existsCount = await connection.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM maintbudget WHERE `{pCol}` = @Period", new { Period = request.Period }, commandTimeout: 30);
                    if (existsCount > 0)
                    {
                        // Fetch pre-change budget values
                        dynamic? existingRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                            $"SELECT `{pCol}` AS Period, `{bCol}` AS Budget, `{uCol}` AS AddedBy FROM maintbudget WHERE `{pCol}` = @Period",
                            new { Period = request.Period }, commandTimeout: 30);

                        // Update existing record
                        string updateSql = $@"
                            UPDATE maintbudget 
                            SET `{bCol}` = @Budget
                                {(!string.IsNullOrEmpty(uCol) ? ", `" + uCol + "` = @AddedBy" : "")}
                                {(!string.IsNullOrEmpty(dCol) ? ", `" + dCol + "` = NOW()" : "")}
                            WHERE `{pCol}` = @Period";

                        // AddedBy is bound to userKey, so the stored user has no ADMIN fallback
                        // even though the audit record has one.
                        await connection.ExecuteAsync(updateSql, new { Budget = request.Budget, AddedBy = userKey, Period = request.Period }, commandTimeout: 30);

                        // Log change
                        await _auditService.LogAsync("MaintenanceBudget", request.Period.ToString(), "UPDATE", HttpContext,
                            preChangeValues: existingRow,
                            postChangeValues: new { Period = request.Period, Budget = request.Budget, AddedBy = addedBy },
                            details: $"Updated Maintenance Budget for period {request.Period} ({FormatPeriod(request.Period)}) to R{request.Budget:N2}.");

                        return Ok(new { Message = $"Updated maintenance budget for period {request.Period} to R{request.Budget:N2}." });
                    }
                    else
                    {
                        // Create new record
                        string insertSql = $@"
                            INSERT INTO maintbudget (`{pCol}`, `{bCol}` {(!string.IsNullOrEmpty(uCol) ? ", `" + uCol + "`" : "")} {(!string.IsNullOrEmpty(dCol) ? ", `" + dCol + "`" : "")})
                            VALUES (@Period, @Budget {(!string.IsNullOrEmpty(uCol) ? ", @AddedBy" : "")} {(!string.IsNullOrEmpty(dCol) ? ", NOW()" : "")})";

                        await connection.ExecuteAsync(insertSql, new { Period = request.Period, Budget = request.Budget, AddedBy = userKey }, commandTimeout: 30);

                        // Log change
                        await _auditService.LogAsync("MaintenanceBudget", request.Period.ToString(), "CREATE", HttpContext,
                            preChangeValues: null,
                            postChangeValues: new { Period = request.Period, Budget = request.Budget, AddedBy = addedBy },
                            details: $"Created Maintenance Budget for period {request.Period} ({FormatPeriod(request.Period)}) of R{request.Budget:N2}.");

                        return Ok(new { Message = $"Created maintenance budget for period {request.Period} of R{request.Budget:N2}." });
                    }
                }
            }
            catch (System.Exception ex)
            {
                return StatusCode(500, new { Message = "Failed to save maintenance budget: " + ex.Message });
            }
        }

        /// <summary>
        /// Removes the budget for one YYYYMM period after the delete permission check. Returns 404
        /// when no row matches and otherwise deletes it and audits the removed values. The period
        /// is not range-checked, so a value like 202613 simply finds no row.
        /// </summary>
        [HttpDelete("{period}")]
        [Authorize(Roles = "staff")]
        public async Task<IActionResult> DeleteBudget(int period, [FromQuery] string? userKey = null)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // The user is the signed-in session's
                string currentUserKey = User.Identity?.Name ?? string.Empty;

                if (!await this.CheckUserCanDeleteBudgetAsync(connection, currentUserKey))
                {
                    return StatusCode(403, new { Message = "Access Denied: You do not have authorization to remove maintenance budgets." });
                }

                // Inspect columns
                IEnumerable<string> colsRaw = await connection.QueryAsync<string>(@"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                    AND TABLE_NAME = 'maintbudget'", commandTimeout: 30);

                var colList = colsRaw.Select(c => c.ToLower()).ToList();
                bool hasYearMonth = colList.Contains("budgetyear") && colList.Contains("budgetmonth");

                if (hasYearMonth)
                {
                    int year = period / 100;
                    int month = period % 100;

                    // Capture pre-change values before mutation
                    dynamic? oldRowYm = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT id AS Id, (budgetyear * 100 + budgetmonth) AS Period, budgetamount AS Budget FROM maintbudget WHERE budgetyear = @Year AND budgetmonth = @Month",
                        new { Year = year, Month = month }, commandTimeout: 30);

                    // The row is read before deleting, both to return 404 for an unknown period
                    // and to hand the old values to the audit log.
                    if (oldRowYm == null)
                    {
                        return NotFound(new { Message = $"No budget record found for period {period}." });
                    }

                    await connection.ExecuteAsync("DELETE FROM maintbudget WHERE budgetyear = @Year AND budgetmonth = @Month", new { Year = year, Month = month }, commandTimeout: 30);

                    // Log audit
                    await _auditService.LogAsync("MaintenanceBudget", period.ToString(), "DELETE", HttpContext,
                        preChangeValues: oldRowYm,
                        details: $"Deleted Maintenance Budget for period {period} ({FormatPeriod(period)}).");

                    return Ok(new { Message = $"Deleted maintenance budget for period {period}." });
                }
                else
                {
                    // Only the period and amount columns are needed here, with the same fallbacks
                    // as SaveBudget.
                    string pCol = colList.FirstOrDefault(c => c == "period" || c.Contains("period") || c.Contains("ym") || c.Contains("yrmth") || c.Contains("fin")) ?? "period";
                    string bCol = colList.FirstOrDefault(c => c == "budget" || c == "budgetamount" || c == "amount" || c.Contains("amount") || c.Contains("amt") || (c.Contains("budget") && !c.Contains("year") && !c.Contains("month") && !c.Contains("period"))) ?? "budget";

                    // Capture pre-change values before mutation
                    dynamic? oldRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        $"SELECT `{pCol}` AS Period, `{bCol}` AS Budget FROM maintbudget WHERE `{pCol}` = @Period",
                        new { Period = period }, commandTimeout: 30);

                    if (oldRow == null)
                    {
                        return NotFound(new { Message = $"No budget record found for period {period}." });
                    }

                    // Deletes every row whose period column equals the value, not just the single
                    // row read above.
                    string deleteSql = $"DELETE FROM maintbudget WHERE `{pCol}` = @Period";
                    await connection.ExecuteAsync(deleteSql, new { Period = period }, commandTimeout: 30);

                    // Log audit
                    await _auditService.LogAsync("MaintenanceBudget", period.ToString(), "DELETE", HttpContext,
                        preChangeValues: oldRow,
                        details: $"Deleted Maintenance Budget for period {period} ({FormatPeriod(period)}).");

                    return Ok(new { Message = $"Deleted maintenance budget for period {period}." });
                }
            }
            catch (System.Exception ex)
            {
                return StatusCode(500, new { Message = "Failed to delete maintenance budget: " + ex.Message });
            }
        }

        /// <summary>
        /// Turns YYYYMM into a month name and year from the current culture, e.g. 202609 gives
        /// "September 2026" under an English culture. Values below 100000, including 0 and
        /// negatives, and values whose last two digits are not 1 to 12 come back as plain digits.
        /// </summary>
        private static string FormatPeriod(int p)
        {
            if (p < 100000)
            {
                return p.ToString();
            }

            int year = p / 100;
            int month = p % 100;
            if (month >= 1 && month <= 12)
            {
                string monthName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month);
                return $"{monthName} {year}";
            }
            return p.ToString();
        }

        // DTO Helper Classes
        public class BudgetDto
        {
            public int Id { get; set; }
            /// <summary>
            /// YYYYMM as an integer, the same value used as the spend map key and the audit record
            /// key.
            /// </summary>
            public int Period { get; set; }
            public string PeriodFormatted { get; set; } = string.Empty;
            public decimal Budget { get; set; }
            public decimal TotalSpent { get; set; }
            public decimal Remaining { get; set; }
            /// <summary>
            /// Share of the whole month's budget, while ToDateUtilization measures against the
            /// prorated amount for the current month.
            /// </summary>
            public decimal SpentPercentage { get; set; }
            /// <summary>
            /// Equals Budget for past months, the day-prorated amount for the current month, and 0
            /// for future months.
            /// </summary>
            public decimal ToDateBudget { get; set; }
            public decimal ToDateUtilization { get; set; }
            /// <summary>
            /// Set to one of UNDER BUDGET, NEAR LIMIT or OVER BUDGET by GetBudgets.
            /// </summary>
            public string Status { get; set; } = "UNDER BUDGET";
            public string AddedBy { get; set; } = string.Empty;
            /// <summary>
            /// Null when the table has no matching date column or the stored value is NULL.
            /// </summary>
            public DateTime? DateAdded { get; set; }
        }

        /// <summary>
        /// POST body: Period must be YYYYMM with a month of 01 to 12 and Budget must not be
        /// negative. AddedBy is bound, but SaveBudget takes the user from the signed-in identity
        /// instead.
        /// </summary>
        public class SaveBudgetRequest
        {
            public int Period { get; set; }
            public decimal Budget { get; set; }
            public string? AddedBy { get; set; }
        }
    }
}
