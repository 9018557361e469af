/*
 * Builds a report of how many days have passed since each non-conformance cause last occurred. A
 * single GET endpoint assembles a grouped SQL query over airegister and its joined lookup tables,
 * runs it through Dapper, and turns each grouped row into an item with the latest event date and
 * the whole days between that date and the as-of date. Site, fleet and drilldown filters become
 * WHERE clauses, and groupBy chooses the GROUP BY, which the later key and name switch must
 * mirror. Company details, header labels and summary totals are added before returning, and any
 * exception becomes a 500 response.
 */
using System.Data;
using System.Text;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// groupBy values 0 to 3 group by company, client, vehicle or driver. Any other value,
        /// including the default 4, groups by cause alone. fleetType 0 and 1 restrict the fleet, 2
        /// filters only on subCode, and other values add no fleet filter.
        /// </summary>
        [HttpGet("causes-days-report")]
        public async Task<IActionResult> GetCausesDaysReport(
            [FromQuery] string asOfDate,
            [FromQuery] int fleetType = 2,
            [FromQuery] int groupBy = 4,
            [FromQuery] int? siteCode = null,
            [FromQuery] string? subCode = null,
            [FromQuery] string? filterKey = null)
        {
            try
            {
                // The using declaration keeps one connection open for all three queries and
                // disposes it when the method returns or throws.
                using var connection = _dbConnectionFactory.CreateConnection();

                // A date-only string becomes one tick before the next midnight, so events at any
                // time on that day still satisfy AIDATE <= @AsOfDate. A blank value falls back to
                // the current local time. An unparseable string throws, and the catch below turns
                // that into a 500.
                DateTime dAsOf = !string.IsNullOrWhiteSpace(asOfDate)
                    ? DateTime.Parse(asOfDate).Date.AddDays(1).AddTicks(-1)
                    : DateTime.Now;

                // Because every row is aggregated with MAX, AiDate is the latest event in each
                // group. The other MAX columns are only the highest value within the group and
                // need not come from the same record as that latest date. IFNULL supplies a label
                // when no aitypes row matches the cause.
                var sql = new StringBuilder(@"
                    SELECT 
                        ar.AICAUSETYPE AS CauseCode,
                        IFNULL(arc.`NAME`, 'UNSPECIFIED CAUSE') AS CauseName,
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
                    LEFT OUTER JOIN aitypes arc ON arc.`NO` = ar.AICAUSETYPE
                    WHERE ar.AIDATE <= @AsOfDate");

                // Caller-supplied values are bound as parameters, and only fixed SQL fragments are
                // appended to the text.
                var p = new DynamicParameters();
                p.Add("AsOfDate", dAsOf);

                // A null, zero or negative siteCode adds no site filter.
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    sql.Append(" AND ar.SITENO = @SiteCode");
                    p.Add("SiteCode", siteCode.Value);
                }

                // Fleet filter
                if (fleetType == 0)
                {
                    // This keeps records whose company code is '999999' and also records with no
                    // aicompanies row, because the left join yields NULL there. subCode is not
                    // used for this fleet type.
                    sql.Append(" AND (ac.SUBCODE = '999999' OR ac.SUBCODE IS NULL)");
                }
                else if (fleetType == 1)
                {
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        sql.Append(" AND ac.SUBCODE = @SubCode");
                        p.Add("SubCode", subCode);
                    }
                    else
                    {
                        // When no specific code is given, every record tied to a company other
                        // than '999999' is kept, and records with no company are dropped.
                        sql.Append(" AND ac.SUBCODE <> '999999' AND ac.SUBCODE IS NOT NULL");
                    }
                }
                else if (fleetType == 2)
                {
                    // This fleet type only narrows the results when a specific code is given.
                    // Blank or "ALL" leaves every fleet in.
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        sql.Append(" AND ac.SUBCODE = @SubCode");
                        p.Add("SubCode", subCode);
                    }
                }

                // Drilldown filter
                if (groupBy == 1 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                {
                    sql.Append(" AND ar.DEBCODE = @DebCode");
                    p.Add("DebCode", filterKey);
                }
                else if (groupBy == 2 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                {
                    sql.Append(" AND av.TRUCKREG = @RegNo");
                    p.Add("RegNo", filterKey);
                }
                else if (groupBy == 3 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                {
                    sql.Append(" AND ae.DRIVERNO = @DriverNo");
                    p.Add("DriverNo", filterKey);
                }

                // GroupBy logic
                switch (groupBy)
                {
                    case 0: // Company
                        sql.Append(" GROUP BY ar.AICAUSETYPE, arc.`NAME`, si.CRNUMBER, si.CRNAME");
                        sql.Append(" ORDER BY ar.AICAUSETYPE, si.CRNUMBER");
                        break;
                    case 1: // Client
                        sql.Append(" GROUP BY ar.AICAUSETYPE, arc.`NAME`, si.CRNUMBER, si.CRNAME, ar.DEBCODE, ci.DEB_NAME");
                        sql.Append(" ORDER BY ar.AICAUSETYPE, ar.DEBCODE");
                        break;
                    case 2: // Vehicle
                        sql.Append(" GROUP BY ar.AICAUSETYPE, arc.`NAME`, si.CRNUMBER, si.CRNAME, av.TRUCKREG");
                        sql.Append(" ORDER BY ar.AICAUSETYPE, av.TRUCKREG");
                        break;
                    case 3: // Driver
                        sql.Append(" GROUP BY ar.AICAUSETYPE, arc.`NAME`, si.CRNUMBER, si.CRNAME, ae.DRIVERNO, d.FULLNAMES");
                        sql.Append(" ORDER BY ar.AICAUSETYPE, ae.DRIVERNO");
                        break;
                    default:
                        sql.Append(" GROUP BY ar.AICAUSETYPE, arc.`NAME`");
                        sql.Append(" ORDER BY ar.AICAUSETYPE");
                        break;
                }

                // The results are materialised once so the loop below and the totals work from a
                // fixed list.
                var resultData = await connection.QueryAsync<dynamic>(sql.ToString(), p);
                var dataList = resultData.ToList();

                var items = new List<AiCausesDaysReportItemDto>();
                int autoNo = 1;

                foreach (var row in dataList)
                {
                    // A NULL cause type, such as from a record with no cause set, becomes code 0.
                    int causeCode = row.CauseCode == null ? 0 : Convert.ToInt32(row.CauseCode);
                    string causeName = row.CauseName?.ToString() ?? "UNSPECIFIED CAUSE";
                    
                    DateTime? aiDate = row.AiDate == null ? null : Convert.ToDateTime(row.AiDate);
                    int lastDays = 0;
                    if (aiDate.HasValue)
                    {
                        // Only the date parts are compared, so the time-of-day tick offset has no
                        // effect. For example, an as-of on day 10 and a last event on day 3 give
                        // 7. A null date leaves 0, and the result is clamped so it is never
                        // negative.
                        lastDays = Math.Max(0, (dAsOf.Date - aiDate.Value.Date).Days);
                    }

                    string crNumber = row.CrNumber?.ToString();
                    string crName = row.CrName?.ToString();
                    string debCode = row.DebCode?.ToString();
                    string debName = row.DebName?.ToString();
                    string regNo = row.RegNo?.ToString();
                    string driverNo = row.DriverNo?.ToString();
                    string driverName = row.DriverName?.ToString();

                    string groupKey = "";
                    string groupName = "";

                    // These cases must match the SQL grouping above. Missing values fall back to
                    // placeholder keys. In the company case, a missing number becomes '999999' and
                    // is shown as OWN FLEET.
                    switch (groupBy)
                    {
                        case 0:
                            groupKey = !string.IsNullOrWhiteSpace(crNumber) ? crNumber : "999999";
                            groupName = !string.IsNullOrWhiteSpace(crName) ? crName : (groupKey == "999999" ? "OWN FLEET" : groupKey);
                            break;
                        case 1:
                            groupKey = !string.IsNullOrWhiteSpace(debCode) ? debCode : "UNASSIGNED";
                            groupName = !string.IsNullOrWhiteSpace(debName) ? debName : groupKey;
                            break;
                        case 2:
                            groupKey = !string.IsNullOrWhiteSpace(regNo) ? regNo : "UNASSIGNED";
                            groupName = !string.IsNullOrWhiteSpace(regNo) ? regNo : "Unassigned Vehicle";
                            break;
                        case 3:
                            groupKey = !string.IsNullOrWhiteSpace(driverNo) ? driverNo : "UNASSIGNED";
                            // The driver name is preferred, then "Driver #" followed by the
                            // number, then "Unassigned Driver".
                            groupName = !string.IsNullOrWhiteSpace(driverName) ? driverName : (!string.IsNullOrWhiteSpace(driverNo) ? "Driver #" + driverNo : "Unassigned Driver");
                            break;
                        // For cause-only grouping the key is the code as text, so an unspecified
                        // cause gives key "0".
                        default:
                            groupKey = causeCode.ToString();
                            groupName = causeName;
                            break;
                    }

                    // AutoNo numbers items from 1 in query result order.
                    items.Add(new AiCausesDaysReportItemDto
                    {
                        AutoNo = autoNo++,
                        CauseCode = causeCode,
                        CauseName = causeName,
                        LastDate = aiDate,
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

                // Company info
                var company = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1");

                // Fleet text
                string fleetText = fleetType == 0 ? "OWN FLEET" : (fleetType == 1 ? "SUBS FLEET" : "ALL FLEET");
                // A specific code is appended in brackets for any fleetType, for example "SUBS
                // FLEET (code)".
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
                    _ => "OVERALL (BY CAUSE)"
                };

                // The site description is looked up only for a positive code. A missing or blank
                // description keeps "ALL SITES".
                string siteText = "ALL SITES";
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    string? siteDesc = await connection.QueryFirstOrDefaultAsync<string>("SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo", new { SiteNo = siteCode.Value });
                    if (!string.IsNullOrWhiteSpace(siteDesc))
                        siteText = siteDesc;
                }

                // Totals
                int totalGroups = items.Count;
                // These guards are needed because Average, Max and Min throw on an empty sequence.
                // The average is rounded to one decimal, so days of 1 and 2 give 1.5.
                decimal avgDays = totalGroups > 0 ? Math.Round((decimal)items.Average(x => x.LastDays), 1) : 0;
                int maxDays = totalGroups > 0 ? items.Max(x => x.LastDays) : 0;
                int minDays = totalGroups > 0 ? items.Min(x => x.LastDays) : 0;

                // OrderBy is stable, so among equal day counts the first item in query order wins.
                // Items with no date have 0 days and so count as most recent. An empty list yields
                // null, which the totals report as "-" and 0.
                var longestItem = items.OrderByDescending(x => x.LastDays).FirstOrDefault();
                var recentItem = items.OrderBy(x => x.LastDays).FirstOrDefault();

                // Company is null when companyinfo has no rows.
                return Ok(new AiCausesDaysReportResponseDto
                {
                    AsOfDateText = dAsOf.ToString("dd/MM/yyyy"),
                    SiteText = siteText,
                    FleetText = fleetText,
                    GroupText = groupText,
                    Company = company,
                    Items = items,
                    Totals = new AiCausesDaysReportTotalsDto
                    {
                        TotalGroups = totalGroups,
                        AvgDaysSinceLast = avgDays,
                        MaxDaysSinceLast = maxDays,
                        MinDaysSinceLast = minDays,
                        LongestStreakCause = longestItem?.CauseName ?? "-",
                        LongestStreakDays = longestItem?.LastDays ?? 0,
                        MostRecentCause = recentItem?.CauseName ?? "-",
                        MostRecentDays = recentItem?.LastDays ?? 0
                    }
                });
            }
            catch (Exception ex)
            {
                // Every failure, including a bad asOfDate or a database error, returns 500 with
                // the exception message in the body.
                return StatusCode(500, new { error = "Error loading Causes Days report", details = ex.Message });
            }
        }
    }
}
