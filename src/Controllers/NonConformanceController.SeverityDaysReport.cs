/*
 * Serves a GET endpoint that reports, for each severity level and the chosen grouping, the latest
 * incident date on or before an as-of moment and the whole days since then. It builds one
 * parameterised SQL query by adding site, fleet and filter conditions to a base select, then a
 * GROUP BY and ORDER BY chosen by groupBy. It turns each returned row into an item with a severity
 * name, a day count and a group key and name. It then reads the company row and an optional site
 * description for the header text, and works out summary totals from the items in memory. The
 * groupBy value drives the filter, the GROUP BY clause and the key and name choice, so all three
 * must stay in step.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Middleware;
using System.Text;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// fleetType 0, 1 and 2 select the fleet scope. groupBy 0 to 3 picks company, client,
        /// vehicle or driver, and any other value, including the default 4, gives one row per
        /// severity. A blank subCode or filterKey, or the text "ALL", applies no restriction.
        /// </summary>
        [HttpGet("severity-days-report")]
        public async Task<IActionResult> GetSeverityDaysReport(
            [FromQuery] string? asOfDate,
            [FromQuery] int fleetType = 2,
            [FromQuery] int groupBy = 4,
            [FromQuery] int? siteCode = null,
            [FromQuery] string? subCode = null,
            [FromQuery] string? filterKey = null)
        {
            try
            {
                // One connection serves all three queries in this method and is disposed when the
                // try block is left.
                using var connection = _dbConnectionFactory.CreateConnection();

                // A supplied date is moved to the last tick of that day, so incidents at any time
                // on that day still pass AIDATE <= @AsOfDate. Without a date the current local
                // time is used. Text that cannot be parsed throws and ends in the 500 response
                // below.
                DateTime dAsOf = !string.IsNullOrWhiteSpace(asOfDate) 
                    ? DateTime.Parse(asOfDate).Date.AddDays(1).AddTicks(-1) 
                    : DateTime.Now;

                // MAX over AIDATE gives the latest incident in each group. The other MAX columns
                // pick one value per group for columns that are not grouped. The LEFT joins keep
                // incidents with no linked company, vehicle or employee, and those columns come
                // back null.
                var sql = new StringBuilder(@"
                    SELECT 
                        ar.AITYPE AS AiType,
                        MAX(ar.AIDATE) AS AiDate,
                        MAX(si.CRNUMBER) AS CrNumber,
                        MAX(si.CRNAME) AS CrName,
                        MAX(ar.DEBCODE) AS DebCode,
                        MAX(ci.DEB_NAME) AS DebName,
                        MAX(av.TRUCKREG) AS RegNo,
                        MAX(ae.DRIVERNO) AS DriverNo,
                        MAX(d.FULLNAMES) AS DriverName
                    FROM airegister ar
                    LEFT OUTER JOIN aicompanies ac ON ac.AINO = ar.AUTONO
                    LEFT OUTER JOIN subgeneralinfo si ON si.CRNUMBER = ac.SUBCODE
                    LEFT OUTER JOIN aivehicles av ON av.AINO = ar.AUTONO
                    LEFT OUTER JOIN aiemployees ae ON ae.AINO = ar.AUTONO
                    LEFT OUTER JOIN drivers d ON d.DRIVERNO = ae.DRIVERNO
                    LEFT OUTER JOIN clients_info ci ON ci.DEB_CODE = ar.DEBCODE
                    WHERE ar.AITYPE >= 0
                      AND ar.AIDATE <= @AsOfDate");

                var parameters = new DynamicParameters();
                parameters.Add("AsOfDate", dAsOf);

                // A site code of zero or less is treated the same as no site filter.
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    sql.Append(" AND ar.SITENO = @SiteCode");
                    parameters.Add("SiteCode", siteCode.Value);
                }

                // fleetType 0 keeps rows whose subcode is '999999' or null. fleetType 1 excludes
                // both unless a specific subCode is given. fleetType 2 has no fleet condition
                // unless a subCode is given. Any other value adds no condition.
                if (fleetType == 0)
                {
                    sql.Append(" AND (ac.SUBCODE = '999999' OR ac.SUBCODE IS NULL)");
                }
                else if (fleetType == 1)
                {
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        sql.Append(" AND ac.SUBCODE = @SubCode");
                        parameters.Add("SubCode", subCode);
                    }
                    else
                    {
                        sql.Append(" AND ac.SUBCODE <> '999999' AND ac.SUBCODE IS NOT NULL");
                    }
                }
                else if (fleetType == 2)
                {
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        sql.Append(" AND ac.SUBCODE = @SubCode");
                        parameters.Add("SubCode", subCode);
                    }
                }

                // filterKey only applies when it matches the grouping dimension. For groupBy 0 or
                // the default it is ignored.
                if (groupBy == 1 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                {
                    sql.Append(" AND ar.DEBCODE = @DebCode");
                    parameters.Add("DebCode", filterKey);
                }
                else if (groupBy == 2 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                {
                    sql.Append(" AND av.TRUCKREG = @RegNo");
                    parameters.Add("RegNo", filterKey);
                }
                else if (groupBy == 3 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                {
                    sql.Append(" AND ae.DRIVERNO = @DriverNo");
                    parameters.Add("DriverNo", filterKey);
                }

                // Each ORDER BY starts with severity, so rows of one severity stay next to each
                // other, followed by that case's group column.
                switch (groupBy)
                {
                    case 0:
                        sql.Append(" GROUP BY ar.AITYPE, si.CRNUMBER, si.CRNAME");
                        sql.Append(" ORDER BY ar.AITYPE, si.CRNUMBER");
                        break;
                    case 1:
                        sql.Append(" GROUP BY ar.AITYPE, si.CRNUMBER, si.CRNAME, ar.DEBCODE, ci.DEB_NAME");
                        sql.Append(" ORDER BY ar.AITYPE, ar.DEBCODE");
                        break;
                    case 2:
                        sql.Append(" GROUP BY ar.AITYPE, si.CRNUMBER, si.CRNAME, av.TRUCKREG");
                        sql.Append(" ORDER BY ar.AITYPE, av.TRUCKREG");
                        break;
                    case 3:
                        sql.Append(" GROUP BY ar.AITYPE, si.CRNUMBER, si.CRNAME, ae.DRIVERNO, d.FULLNAMES");
                        sql.Append(" ORDER BY ar.AITYPE, ae.DRIVERNO");
                        break;
                    default:
                        sql.Append(" GROUP BY ar.AITYPE");
                        sql.Append(" ORDER BY ar.AITYPE");
                        break;
                }

                // Each row is read as dynamic, with the property names taken from the aliases in
                // the select list.
                var rawData = (await connection.QueryAsync<dynamic>(sql.ToString(), parameters)).ToList();

                var items = new List<AiSeverityDaysReportItemDto>();
                // Items are numbered 1, 2, 3 and so on in the order the query returns them.
                int autoNo = 1;

                foreach (var r in rawData)
                {
                    // A null AiType becomes 0, which names it MINOR. Values outside 0 to 3 get a
                    // generic name, so 5 gives "SEVERITY 5".
                    int aiType = r.AiType != null ? Convert.ToInt32(r.AiType) : 0;
                    string aiTypeName = aiType switch
                    {
                        0 => "MINOR",
                        1 => "MAJOR",
                        2 => "FATALITY",
                        3 => "MULTIPLE FATALITIES",
                        _ => $"SEVERITY {aiType}"
                    };

                    DateTime? lastDate = r.AiDate != null ? Convert.ToDateTime(r.AiDate) : null;
                    int lastDays = 0;
                    if (lastDate.HasValue)
                    {
                        // Counts whole calendar days and ignores the time of day. An incident at
                        // 08:00 ten days before the as-of day gives 10, and one on the same day
                        // gives 0. Results are clamped to 0, and a null date leaves 0.
                        lastDays = Math.Max(0, (dAsOf.Date - lastDate.Value.Date).Days);
                    }

                    // Null columns stay null. Any other value is turned into its string form.
                    string? crNumber = r.CrNumber?.ToString();
                    string? crName = r.CrName?.ToString();
                    string? debCode = r.DebCode?.ToString();
                    string? debName = r.DebName?.ToString();
                    string? regNo = r.RegNo?.ToString();
                    string? driverNo = r.DriverNo?.ToString();
                    string? driverName = r.DriverName?.ToString();

                    string groupKey = "";
                    string groupName = "";

                    // Missing values fall back to placeholders. With groupBy 0 and no company
                    // number, the key is "999999" and the name is "OWN FLEET". With groupBy 3,
                    // driver 42 with no name gives the name "Driver #42". With no driver at all,
                    // the key is "UNASSIGNED" and the name is "Unassigned Driver".
                    switch (groupBy)
                    {
                        case 0:
                            groupKey = !string.IsNullOrWhiteSpace(crNumber) ? crNumber! : "999999";
                            groupName = !string.IsNullOrWhiteSpace(crName) ? crName! : (groupKey == "999999" ? "OWN FLEET" : groupKey);
                            break;
                        case 1:
                            groupKey = !string.IsNullOrWhiteSpace(debCode) ? debCode! : "UNASSIGNED";
                            groupName = !string.IsNullOrWhiteSpace(debName) ? debName! : groupKey;
                            break;
                        case 2:
                            groupKey = !string.IsNullOrWhiteSpace(regNo) ? regNo! : "UNASSIGNED";
                            groupName = !string.IsNullOrWhiteSpace(regNo) ? regNo! : "Unassigned Vehicle";
                            break;
                        case 3:
                            groupKey = !string.IsNullOrWhiteSpace(driverNo) ? driverNo! : "UNASSIGNED";
                            groupName = !string.IsNullOrWhiteSpace(driverName) ? driverName! : (!string.IsNullOrWhiteSpace(driverNo) ? "Driver #" + driverNo : "Unassigned Driver");
                            break;
                        default:
                            groupKey = aiType.ToString();
                            groupName = aiTypeName;
                            break;
                    }

                    items.Add(new AiSeverityDaysReportItemDto
                    {
                        AutoNo = autoNo++,
                        AiType = aiType,
                        AiTypeName = aiTypeName,
                        LastDate = lastDate,
                        LastDays = lastDays,
                        GroupKey = groupKey,
                        GroupName = groupName,
                        CrNumber = crNumber,
                        CrName = crName,
                        DebCode = debCode,
                        DebName = debName,
                        RegNo = regNo,
                        DriverNo = driverNo,
                        DriverName = driverName
                    });
                }

                // Takes only the first companyinfo row, or null if the table is empty. It is
                // passed through unchanged as Company.
                var company = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1");

                // subCode is added to the label whenever it is given and is not "ALL", whatever
                // the fleetType, so fleetType 1 with subCode ABC gives "SUBS FLEET (ABC)".
                string fleetText = fleetType == 0 ? "OWN FLEET" : (fleetType == 1 ? "SUBS FLEET" : "ALL FLEET");
                if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                {
                    fleetText += " (" + subCode + ")";
                }

                string groupText = groupBy switch
                {
                    0 => "GROUP BY COMPANY",
                    1 => "GROUP BY CLIENT",
                    2 => "GROUP BY VEHICLE",
                    3 => "GROUP BY DRIVER",
                    _ => "OVERALL (BY SEVERITY)"
                };

                string siteText = "ALL SITES";
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    // The label only changes when the lookup returns non-blank text. Otherwise it
                    // stays "ALL SITES".
                    var site = await connection.QueryFirstOrDefaultAsync<string>(@"SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo", new { SiteNo = siteCode.Value });
                    if (!string.IsNullOrWhiteSpace(site))
                    {
                        siteText = site;
                    }
                }

                // Calculate Totals Summary
                int? minorDays = items.Where(i => i.AiType == 0).Min(i => (int?)i.LastDays);
                // For each severity, the smallest LastDays across groups marks the most recent
                // occurrence, and Max gives its latest date. Both are null when no item has that
                // severity, because Min and Max over an empty sequence of nullable values return
                // null.
                DateTime? minorLastDate = items.Where(i => i.AiType == 0).Max(i => i.LastDate);

                int? majorDays = items.Where(i => i.AiType == 1).Min(i => (int?)i.LastDays);
                DateTime? majorLastDate = items.Where(i => i.AiType == 1).Max(i => i.LastDate);

                int? fatalityDays = items.Where(i => i.AiType == 2).Min(i => (int?)i.LastDays);
                DateTime? fatalityLastDate = items.Where(i => i.AiType == 2).Max(i => i.LastDate);

                int? multiDays = items.Where(i => i.AiType == 3).Min(i => (int?)i.LastDays);
                DateTime? multiLastDate = items.Where(i => i.AiType == 3).Max(i => i.LastDate);

                int totalRecords = items.Count;
                // Day counts of 3, 4 and 4 average 3.666..., which rounds to 3.7. The count check
                // returns 0 for an empty list, because Average, Max and Min over an empty sequence
                // of non-nullable values throw.
                decimal avgDaysSinceLast = totalRecords > 0 ? Math.Round((decimal)items.Average(i => i.LastDays), 1) : 0;
                int maxDaysSinceLast = totalRecords > 0 ? items.Max(i => i.LastDays) : 0;
                int minDaysSinceLast = totalRecords > 0 ? items.Min(i => i.LastDays) : 0;

                // LINQ ordering is stable, so on a tie the item that came earlier in query order
                // wins. With no items both are null, which gives "-" and 0 below.
                var longestStreak = items.OrderByDescending(i => i.LastDays).FirstOrDefault();
                var mostRecent = items.OrderBy(i => i.LastDays).FirstOrDefault();

                string longestDimension = longestStreak != null ? $"{longestStreak.GroupName} ({longestStreak.AiTypeName})" : "-";
                string mostRecentDimension = mostRecent != null ? $"{mostRecent.GroupName} ({mostRecent.AiTypeName})" : "-";

                // The as-of text is formatted as day/month/year. When no date was supplied it
                // shows today.
                return Ok(new AiSeverityDaysReportResponseDto
                {
                    AsOfDateText = dAsOf.ToString("dd/MM/yyyy"),
                    SiteText = siteText,
                    FleetText = fleetText,
                    GroupText = groupText,
                    Company = company,
                    Items = items,
                    Totals = new AiSeverityDaysReportTotalsDto
                    {
                        TotalRecords = totalRecords,
                        AvgDaysSinceLast = avgDaysSinceLast,
                        MaxDaysSinceLast = maxDaysSinceLast,
                        MinDaysSinceLast = minDaysSinceLast,
                        MinorDays = minorDays,
                        MinorLastDate = minorLastDate,
                        MajorDays = majorDays,
                        MajorLastDate = majorLastDate,
                        FatalityDays = fatalityDays,
                        FatalityLastDate = fatalityLastDate,
                        MultipleFatalitiesDays = multiDays,
                        MultipleFatalitiesLastDate = multiLastDate,
                        LongestStreakDimension = longestDimension,
                        LongestStreakDays = longestStreak?.LastDays ?? 0,
                        MostRecentDimension = mostRecentDimension,
                        MostRecentDays = mostRecent?.LastDays ?? 0
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception from parsing, querying or building the items returns status 500
                // with the exception message under details.
                return StatusCode(500, new { error = "Error loading Severity Days report", details = ex.Message });
            }
        }
    }
}
