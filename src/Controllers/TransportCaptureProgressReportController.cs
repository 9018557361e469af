/*
 * Serves a transport report on how long after a load's loaded date its record was created in
 * `loadcons`. `GetLookups` lists the users for a filter. `GetReport` filters non-cancelled loads
 * in SQL by date range and optional user. It then works out each load's delay in memory, applies
 * the delayed-only and text-search filters, and groups the remaining loads per user with totals.
 * Both actions work out a load's user code and user name with the same fallback expressions, so a
 * code picked from the lookup list matches the report's user filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/transport/reports/capture-progress")]
    public class TransportCaptureProgressReportController : ControllerBase
    {
        /// <summary>
        /// Each action opens and disposes its own connection from this factory, so no connection is
        /// shared between requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public TransportCaptureProgressReportController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Covers every non-cancelled load regardless of date. `DISTINCT` applies to the code
            // and name pair, so a code appears once per distinct name.
            var users = await connection.QueryAsync<dynamic>(@"SELECT DISTINCT 
                    COALESCE(NULLIF(TRIM(l.USERCODE), ''), NULLIF(TRIM(l.CONTROLLER), ''), 'SYSTEM') AS UserCode,
                    COALESCE(w.SLNNAME, NULLIF(TRIM(l.USERCODE), ''), NULLIF(TRIM(l.CONTROLLER), ''), 'System User') AS UserName
                  FROM loadcons l
                  LEFT JOIN workemail w ON l.USERCODE = w.SLNCODE
                  WHERE COALESCE(l.CANCEL, 'N') != 'Y'
                  ORDER BY UserName ASC");

            // Casts the dynamic columns to strings so the JSON carries camelCase `userCode` and
            // `userName` fields.
            return Ok(new
            {
                users = users.Select(u => new { userCode = (string)u.UserCode, userName = (string)u.UserName })
            });
        }

        [HttpGet]
        public async Task<IActionResult> GetReport(
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? userCode = null,
            [FromQuery] bool delayedOnly = false,
            [FromQuery] string? search = null,
            [FromQuery] double delayThresholdDays = 3)
        {
            // Without dates the range runs from the first of the current month to today, using the
            // server's local clock.
            var now = DateTime.Now;
            var parsedStart = startDate ?? new DateTime(now.Year, now.Month, 1);
            var parsedEnd = endDate ?? now.Date;

            // A reversed range is swapped rather than rejected, so start 20 and end 5 behaves like
            // start 5 and end 20.
            if (parsedStart > parsedEnd)
            {
                var temp = parsedStart;
                parsedStart = parsedEnd;
                parsedEnd = temp;
            }

            var startFull = parsedStart.Date;
            // Makes the end day inclusive: an end on the 15th becomes the 15th at
            // 23:59:59.9999999, while the start is cut to midnight.
            var endFull = parsedEnd.Date.AddDays(1).AddTicks(-1);

            using var connection = _dbConnectionFactory.CreateConnection();

            var conditions = new List<string>();
            var parameters = new DynamicParameters();

            // A null `CANCEL` counts as not cancelled, so only loads explicitly marked 'Y' are
            // dropped.
            conditions.Add("COALESCE(l.CANCEL, 'N') != 'Y'");
            // The range is tested on the loaded date, or on the creation date when the loaded date
            // is null.
            conditions.Add("COALESCE(l.LOADEDDATE, l.LOADCREATE) >= @StartDate");
            conditions.Add("COALESCE(l.LOADEDDATE, l.LOADCREATE) <= @EndDate");

            parameters.Add("StartDate", startFull);
            parameters.Add("EndDate", endFull);

            // A blank value or "all" in any letter case leaves the report unfiltered by user.
            if (!string.IsNullOrWhiteSpace(userCode) && !userCode.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // A load belongs to a user by its own user code, or by its controller only when
                // the user code is null or blank, else to 'SYSTEM'. This matches the fallback used
                // for the displayed user code, compared against the trimmed input.
                conditions.Add("COALESCE(NULLIF(TRIM(l.USERCODE), ''), NULLIF(TRIM(l.CONTROLLER), ''), 'SYSTEM') = @UserCode");
                parameters.Add("UserCode", userCode.Trim());
            }

            // Only the fixed condition strings above are joined into the SQL; every user-supplied
            // value travels as a Dapper parameter.
            var whereClause = "WHERE " + string.Join(" AND ", conditions);

            // Fleet type is "Own Fleet" when `SUBCODE` is null, empty, '0' or '999999', and
            // "Sub-contractor" otherwise. Offloaded tons fall back from `OFFMASS` to `OFFLOADMASS`
            // to 0.
            var query = $@"
                SELECT 
                    l.LOADCONNO AS LoadconNo,
                    l.CONTRACTNO AS ContractNo,
                    COALESCE(con.CONTRACTNAME, CONCAT('Contract #', l.CONTRACTNO), 'Unassigned Contract') AS ContractName,
                    COALESCE(c.DEB_NAME, l.DEBCODE, '') AS ClientName,
                    COALESCE(l.REGNO, '') AS RegNo,
                    COALESCE(l.fleetno, '') AS FleetNo,
                    COALESCE(l.SUBCODE, '') AS SubCode,
                    COALESCE(sub.CRNAME, '') AS SubcontractorName,
                    CASE 
                        WHEN l.SUBCODE = '999999' OR l.SUBCODE IS NULL OR l.SUBCODE = '' OR l.SUBCODE = '0' THEN 'Own Fleet' 
                        ELSE 'Sub-contractor' 
                    END AS FleetType,
                    l.LOADEDDATE AS LoadedDate,
                    l.LOADCREATE AS CreatedAt,
                    COALESCE(NULLIF(TRIM(l.USERCODE), ''), NULLIF(TRIM(l.CONTROLLER), ''), 'SYSTEM') AS UserCode,
                    COALESCE(w.SLNNAME, NULLIF(TRIM(l.USERCODE), ''), NULLIF(TRIM(l.CONTROLLER), ''), 'System User') AS UserName,
                    COALESCE(l.LOADMASS, 0) AS LoadedTons,
                    COALESCE(l.OFFMASS, l.OFFLOADMASS, 0) AS OffloadedTons,
                    COALESCE(l.CINVOICED, 'N') AS Invoiced
                FROM loadcons l
                LEFT JOIN contracts con ON l.CONTRACTNO = con.CONTRACTNO
                LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                LEFT JOIN subgeneralinfo sub ON l.SUBCODE = sub.CRNUMBER
                LEFT JOIN workemail w ON l.USERCODE = w.SLNCODE
                {whereClause}
                ORDER BY l.LOADCONNO DESC";

            var rawData = await connection.QueryAsync<dynamic>(query, parameters);
            // Materialised once so the rows can be walked after the query completes.
            var materialized = rawData.ToList();

            var allLoads = new List<dynamic>();
            foreach (var row in materialized)
            {
                var loadedDate = row.LoadedDate != null ? (DateTime?)row.LoadedDate : null;
                var createdDate = row.CreatedAt != null ? (DateTime?)row.CreatedAt : null;

                double diffDays = 0;
                double diffHours = 0;
                string delayedLabel = "-";
                var isDelayed = false;

                // A load missing either date keeps a delay of 0, the label "-" and is never
                // delayed, but it still counts toward averages as 0 days.
                if (loadedDate.HasValue && createdDate.HasValue)
                {
                    var capTime = createdDate.Value;
                    var opTime = loadedDate.Value;
                    // Delay runs from midnight of the loaded date to the capture time. For
                    // example, loaded on the 10th and created on the 13th at 14:00 gives 3 days 14
                    // hours.
                    var diff = capTime - opTime.Date;

                    // In that example `TotalDays` is about 3.58, so `diffDays` is 3.6 and
                    // `diffHours` is 86.
                    diffDays = Math.Round(diff.TotalDays, 1);
                    diffHours = Math.Round(diff.TotalHours, 0);

                    // The comparison is strict: with the default of 3, a gap of exactly 3.0 days
                    // is not delayed, but 3.58 days is.
                    if (diff.TotalDays > delayThresholdDays)
                    {
                        isDelayed = true;
                    }

                    // `Floor` gives 3 whole days and the hours are truncated to 14, producing "3d
                    // 14h". `wholeDays` is negative only when the creation time falls before the
                    // loaded day begins.
                    var wholeDays = (int)Math.Floor(diff.TotalDays);
                    var remainderHours = (int)(diff.TotalHours - (wholeDays * 24));

                    if (wholeDays >= 0)
                    {
                        delayedLabel = $"{wholeDays}d {Math.Abs(remainderHours)}h";
                    }
                    else
                    {
                        delayedLabel = "Same Day / Early";
                    }
                }

                // Delayed-only filtering happens before search and grouping, so all counts and
                // averages below then cover delayed loads only.
                if (delayedOnly && !isDelayed) continue;

                // Builds a plain anonymous object from the dynamic row. Dates become display
                // strings and tons are rounded to two decimals; `invoiced` is true only for 'Y'.
                allLoads.Add(new
                {
                    loadconNo = Convert.ToInt32(row.LoadconNo),
                    contractNo = Convert.ToInt32(row.ContractNo),
                    contractName = (string)row.ContractName,
                    clientName = (string)row.ClientName,
                    regNo = (string)row.RegNo,
                    fleetNo = (string)row.FleetNo,
                    subCode = (string)row.SubCode,
                    subcontractorName = (string)row.SubcontractorName,
                    fleetType = (string)row.FleetType,
                    isOwnFleet = (string)row.FleetType == "Own Fleet",
                    loadedDate = loadedDate.HasValue ? loadedDate.Value.ToString("yyyy-MM-dd") : "-",
                    createdAt = createdDate.HasValue ? createdDate.Value.ToString("yyyy-MM-dd HH:mm:ss") : "-",
                    userCode = (string)row.UserCode,
                    userName = (string)row.UserName,
                    loadedTons = Math.Round(Convert.ToDecimal(row.LoadedTons), 2),
                    offloadedTons = Math.Round(Convert.ToDecimal(row.OffloadedTons), 2),
                    invoiced = (string)row.Invoiced == "Y",
                    diffDays = diffDays,
                    diffHours = diffHours,
                    delayLabel = delayedLabel,
                    isDelayed = isDelayed
                });
            }

            // Search runs in memory after the SQL query. It is a case-insensitive substring match
            // over the load number and the listed text fields.
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim().ToLowerInvariant();
                allLoads = allLoads.Where(l =>
                    Convert.ToString(l.loadconNo).Contains(s) ||
                    ((string)l.contractName).ToLowerInvariant().Contains(s) ||
                    ((string)l.clientName).ToLowerInvariant().Contains(s) ||
                    ((string)l.regNo).ToLowerInvariant().Contains(s) ||
                    ((string)l.fleetNo).ToLowerInvariant().Contains(s) ||
                    ((string)l.userName).ToLowerInvariant().Contains(s) ||
                    ((string)l.subcontractorName).ToLowerInvariant().Contains(s)
                ).ToList();
            }

            // Users are grouped case-insensitively by code. The group's display name is taken from
            // its first load, which follows the SQL order of descending load number.
            var groupedByUser = allLoads
                .GroupBy(l => (string)l.userCode, StringComparer.OrdinalIgnoreCase)
                .Select(ug =>
                {
                    var userCode = ug.Key;
                    var userName = (string)ug.First().userName;

                    var userLoads = ug.ToList();
                    var totalCount = userLoads.Count;
                    var delayedCount = userLoads.Count(l => (bool)l.isDelayed);
                    var onTimeCount = totalCount - delayedCount;
                    // A user with 2 delayed loads out of 3 gets 66.7 percent. The zero guards
                    // cannot trigger here because every group holds at least one load.
                    var delayedPercentage = totalCount > 0 ? Math.Round((double)delayedCount / totalCount * 100, 1) : 0;
                    var avgDelayDays = totalCount > 0 ? Math.Round(userLoads.Average(l => (double)l.diffDays), 1) : 0;

                    return new
                    {
                        userCode,
                        userName,
                        totalCount,
                        onTimeCount,
                        delayedCount,
                        delayedPercentage,
                        avgDelayDays,
                        loads = userLoads.OrderByDescending(l => (double)l.diffDays).ToList()
                    };
                })
                .OrderByDescending(u => u.delayedCount)
                .ThenBy(u => u.userName)
                .ToList();

            // Totals cover the loads left after all filters. `delayedCount` repeats
            // `totalDelayed`, and `delayRate` repeats `delayedPercentage`.
            var summary = new
            {
                totalCaptured = allLoads.Count,
                totalOnTime = allLoads.Count - allLoads.Count(l => (bool)l.isDelayed),
                totalDelayed = allLoads.Count(l => (bool)l.isDelayed),
                delayedCount = allLoads.Count(l => (bool)l.isDelayed),
                delayedPercentage = allLoads.Count > 0 ? Math.Round((double)allLoads.Count(l => (bool)l.isDelayed) / allLoads.Count * 100, 1) : 0,
                delayRate = allLoads.Count > 0 ? Math.Round((double)allLoads.Count(l => (bool)l.isDelayed) / allLoads.Count * 100, 1) : 0,
                ownFleetCount = allLoads.Count(l => (bool)l.isOwnFleet),
                subcontractorCount = allLoads.Count(l => !(bool)l.isOwnFleet),
                avgDelayDays = allLoads.Any() ? Math.Round(allLoads.Average(l => (double)l.diffDays), 1) : 0,
                userCount = groupedByUser.Count
            };

            // The response holds the overall summary plus the per-user groups, each group carrying
            // its own sorted loads.
            return Ok(new
            {
                summary,
                users = groupedByUser
            });
        }
    }
}
