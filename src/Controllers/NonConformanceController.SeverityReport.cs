/*
 * Builds a severity report of incident register entries over a date range. One SQL query fetches
 * detail rows joined to company, vehicle, employee, client, driver and site tables, with filters
 * and ordering appended according to site, fleet type, sub code, grouping mode and filter key. The
 * rows are de-duplicated in memory into detail DTOs. Those are grouped into summaries keyed by
 * severity plus an entity chosen by groupBy, and counted into totals by distinct NCR number. Two
 * more queries fetch a company info row and the site name for the header text, and any exception
 * becomes a 500 response.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using System.Data;
using System.Text;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// groupBy 0 to 3 selects company, client, vehicle or driver grouping; any other value,
        /// including the default 4, falls to the overall-by-severity branch everywhere below. The
        /// default fleetType 2 means all fleet.
        /// </summary>
        [HttpGet("severity-report")]
        public async Task<IActionResult> GetSeverityReport(
            [FromQuery] string dateFrom,
            [FromQuery] string dateTo,
            [FromQuery] int fleetType = 2,
            [FromQuery] int groupBy = 4,
            [FromQuery] int? siteCode = null,
            [FromQuery] string? subCode = null,
            [FromQuery] string? filterKey = null)
        {
            try
            {
                using IDbConnection connection = _dbConnectionFactory.CreateConnection();

                // A blank dateFrom starts the range on 1 January of the current year. Text that
                // DateTime.Parse cannot read throws, and the catch below turns that into a 500.
                DateTime dFrom = !string.IsNullOrWhiteSpace(dateFrom)
                    ? DateTime.Parse(dateFrom)
                    : new DateTime(DateTime.Now.Year, 1, 1);

                // The end date is pushed to the last tick of its day so the inclusive <= covers
                // that whole day; a value for day D becomes D at 23:59:59.9999999. A blank dateTo
                // means now.
                DateTime dTo = !string.IsNullOrWhiteSpace(dateTo)
                    ? DateTime.Parse(dateTo).Date.AddDays(1).AddTicks(-1)
                    : DateTime.Now;

                // 1) Build Base Query for Details
                var detailsSql = new StringBuilder(@"
                    SELECT 
                        ar.AUTONO AS AutoNo,
                        ar.NCRNO AS NcrNo,
                        ar.AIDATE AS AiDate,
                        IFNULL(ar.AITYPE, 0) AS AiType,
                        ar.DEBCODE AS DebCode,
                        ci.DEB_NAME AS DebName,
                        ac.SUBCODE AS SubCode,
                        si.CRNAME AS SubName,
                        av.TRUCKREG AS RegNo,
                        ae.DRIVERNO AS DriverCode,
                        d.FULLNAMES AS DriverName,
                        IFNULL(ar.CLOSEDOFF, 'N') AS ClosedOff,
                        s.DESCRIPTION AS SiteName
                    FROM airegister ar
                    LEFT OUTER JOIN aicompanies ac ON ac.AINO = ar.AUTONO
                    LEFT OUTER JOIN subgeneralinfo si ON si.CRNUMBER = ac.SUBCODE
                    LEFT OUTER JOIN aivehicles av ON av.AINO = ar.AUTONO
                    LEFT OUTER JOIN aiemployees ae ON ae.AINO = ar.AUTONO
                    LEFT OUTER JOIN clients_info ci ON ci.DEB_CODE = ar.DEBCODE
                    LEFT OUTER JOIN drivers d ON d.DRIVERNO = ae.DRIVERNO
                    LEFT OUTER JOIN sites s ON s.CODE = ar.SITENO
                    WHERE ar.AITYPE >= 0 AND ar.AIDATE >= @DateFrom AND ar.AIDATE <= @DateTo");

                // User values are only ever bound as parameters; the appended SQL fragments are
                // fixed text.
                var parameters = new DynamicParameters();
                parameters.Add("DateFrom", dFrom);
                parameters.Add("DateTo", dTo);

                // Only a positive site code filters; null, zero or negative means all sites, the
                // same test used for the header text further down.
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    detailsSql.Append(" AND ar.SITENO = @SiteCode");
                    parameters.Add("SiteCode", siteCode.Value);
                }

                // Fleet Mix Logic
                if (fleetType == 0) // Own fleet
                {
                    // Own fleet is sub code '999999' or no matching company row, which the left
                    // join yields as NULL.
                    detailsSql.Append(" AND (ac.SUBCODE = '999999' OR ac.SUBCODE IS NULL)");
                }
                else if (fleetType == 1) // Subs fleet
                {
                    // For subs fleet, a blank sub code or "ALL" means every row that is neither
                    // '999999' nor NULL. Testing ac.SUBCODE in WHERE drops entries with no company
                    // row.
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        detailsSql.Append(" AND ac.SUBCODE = @SubCode");
                        parameters.Add("SubCode", subCode);
                    }
                    else
                    {
                        detailsSql.Append(" AND ac.SUBCODE <> '999999' AND ac.SUBCODE IS NOT NULL");
                    }
                }
                else if (fleetType == 2) // All Fleet
                {
                    // For all fleet, only a specific sub code narrows the rows; fleetType values
                    // other than 0, 1 or 2 add no fleet filter at all.
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        detailsSql.Append(" AND ac.SUBCODE = @SubCode");
                        parameters.Add("SubCode", subCode);
                    }
                }

                // Filter key mapping for single-key grouping filters
                if (groupBy == 1 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                {
                    // filterKey narrows rows only for groupBy 1, 2 or 3; for company and overall
                    // grouping it is ignored, and "ALL" or blank also means no filter.
                    detailsSql.Append(" AND ar.DEBCODE = @DebCode");
                    parameters.Add("DebCode", filterKey);
                }
                else if (groupBy == 2 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                {
                    detailsSql.Append(" AND av.TRUCKREG = @RegNo");
                    parameters.Add("RegNo", filterKey);
                }
                else if (groupBy == 3 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                {
                    detailsSql.Append(" AND ae.DRIVERNO = @DriverNo");
                    parameters.Add("DriverNo", filterKey);
                }

                // Add grouping order logic in SQL to keep row order consistent
                switch (groupBy)
                {
                    // The order sets the order of Details, which row is met first for each summary
                    // group, and so the AutoNr sequence, even though summaries are re-sorted
                    // later.
                    case 0: // By Company
                        detailsSql.Append(" ORDER BY ar.AITYPE, ar.NCRNO, ac.SUBCODE");
                        break;
                    case 1: // By Client
                        detailsSql.Append(" ORDER BY ar.AITYPE, ar.NCRNO, ar.DEBCODE");
                        break;
                    case 2: // By Vehicle
                        detailsSql.Append(" ORDER BY ar.AITYPE, ar.NCRNO, av.TRUCKREG");
                        break;
                    case 3: // By Driver
                        detailsSql.Append(" ORDER BY ar.AITYPE, ar.NCRNO, ae.DRIVERNO");
                        break;
                    default: // Overall (by severity)
                        detailsSql.Append(" ORDER BY ar.AITYPE, ar.NCRNO");
                        break;
                }

                // The rows are dynamic, so the SQL aliases are the property names read in the loop
                // below.
                var dbDetails = await connection.QueryAsync(detailsSql.ToString(), parameters);
                var rawDetails = dbDetails.ToList();

                var detailItems = new List<AiSeverityReportItemDto>();
                var processedEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in rawDetails)
                {
                    int autoNo = Convert.ToInt32(item.AutoNo);
                    string ncrNo = Convert.ToString(item.NcrNo ?? "");
                    // A null AiType is read as 0, matching the SQL IFNULL; the WHERE clause
                    // already excludes negative types.
                    int aiType = item.AiType == null ? 0 : Convert.ToInt32(item.AiType);
                    // Types above 3 get a generic label; for example 5 becomes "SEVERITY 5".
                    string severityName = aiType switch
                    {
                        0 => "MINOR",
                        1 => "MAJOR",
                        2 => "FATALITY",
                        3 => "MULTIPLE FATALITIES",
                        _ => $"SEVERITY {aiType}"
                    };

                    // The one-to-many joins can repeat a register entry, and this key keeps one
                    // row per distinct company, vehicle and driver combination. An entry with two
                    // vehicles and one driver keeps both rows because RegNo differs. Null parts
                    // interpolate as empty text.
                    string eventKey = $"{autoNo}_{ncrNo}_{item.SubCode}_{item.RegNo}_{item.DriverCode}";
                    if (processedEvents.Add(eventKey))
                    {
                        // Null text columns become empty strings, ClosedOff defaults to "N", and a
                        // missing site name becomes "MAIN".
                        detailItems.Add(new AiSeverityReportItemDto
                        {
                            AutoNo = autoNo,
                            AiType = aiType,
                            AiTypeName = severityName,
                            NcrNo = ncrNo,
                            AiDate = item.AiDate == null ? null : Convert.ToDateTime(item.AiDate),
                            DebCode = Convert.ToString(item.DebCode ?? ""),
                            DebName = Convert.ToString(item.DebName ?? ""),
                            SubCode = Convert.ToString(item.SubCode ?? ""),
                            SubName = Convert.ToString(item.SubName ?? ""),
                            RegNo = Convert.ToString(item.RegNo ?? ""),
                            DriverCode = Convert.ToString(item.DriverCode ?? ""),
                            DriverName = Convert.ToString(item.DriverName ?? ""),
                            ClosedOff = Convert.ToString(item.ClosedOff ?? "N") ?? "N",
                            SiteName = Convert.ToString(item.SiteName ?? "MAIN") ?? "MAIN"
                        });
                    }
                }

                // 2) Compute Summaries grouping by AI Type + Explicit Entity Key
                var summaryDict = new Dictionary<string, AiSeveritySummaryGroupDto>(StringComparer.OrdinalIgnoreCase);
                // Holds, for each summary key, the NCR numbers already counted, so an NCR repeated
                // across detail rows adds to AiCount only once per group.
                var groupedEvents = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                // Numbers groups in the order they are first met, which follows the SQL ordering;
                // the numbers are not reassigned after the final sort.
                int autoNr = 1;

                foreach (var d in detailItems)
                {
                    int aiType = d.AiType;
                    string aiName = d.AiTypeName;

                    string groupKey = "";
                    string groupName = "";

                    switch (groupBy)
                    {
                        case 0:
                            // An empty sub code falls into the '999999' group, labelled OWN FLEET
                            // unless a sub name is present.
                            groupKey = !string.IsNullOrWhiteSpace(d.SubCode) ? d.SubCode : "999999";
                            groupName = !string.IsNullOrWhiteSpace(d.SubName) ? d.SubName : (groupKey == "999999" ? "OWN FLEET" : groupKey);
                            break;
                        case 1:
                            groupKey = !string.IsNullOrWhiteSpace(d.DebCode) ? d.DebCode : "UNASSIGNED";
                            groupName = !string.IsNullOrWhiteSpace(d.DebName) ? d.DebName : groupKey;
                            break;
                        case 2:
                            groupKey = !string.IsNullOrWhiteSpace(d.RegNo) ? d.RegNo : "UNASSIGNED";
                            // Vehicle groups are labelled with the registration itself, since no
                            // vehicle name is selected.
                            groupName = !string.IsNullOrWhiteSpace(d.RegNo) ? d.RegNo : "Unassigned Vehicle";
                            break;
                        case 3:
                            groupKey = !string.IsNullOrWhiteSpace(d.DriverCode) ? d.DriverCode : "UNASSIGNED";
                            // Falls back from driver name to "Driver #code" to "Unassigned
                            // Driver".
                            groupName = !string.IsNullOrWhiteSpace(d.DriverName) ? d.DriverName : 
                                        (!string.IsNullOrWhiteSpace(d.DriverCode) ? $"Driver #{d.DriverCode}" : "Unassigned Driver");
                            break;
                        default:
                            // Overall mode keys on the severity alone, giving one group per
                            // severity.
                            groupKey = aiType.ToString();
                            groupName = aiName;
                            break;
                    }

                    // Pairing severity with the entity keeps the same entity apart per severity;
                    // client C with a minor and a major entry gives keys "0_C" and "1_C".
                    string uniqueGroupingKey = $"{aiType}_{groupKey}";

                    if (!summaryDict.TryGetValue(uniqueGroupingKey, out var grp))
                    {
                        // The entity fields are copied from the first detail row that creates the
                        // group.
                        grp = new AiSeveritySummaryGroupDto
                        {
                            AutoNr = autoNr++,
                            AiType = aiType,
                            AiTypeName = aiName,
                            GroupKey = groupKey,
                            GroupName = groupName,
                            SubCode = d.SubCode,
                            SubName = d.SubName,
                            DebCode = d.DebCode,
                            DebName = d.DebName,
                            TruckReg = d.RegNo,
                            DriverNo = d.DriverCode,
                            DriverName = d.DriverName,
                            AiCount = 0,
                            CoCount = 0,
                            OpenCount = 0,
                            ResolutionRatePct = 0
                        };
                        summaryDict[uniqueGroupingKey] = grp;
                        groupedEvents[uniqueGroupingKey] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }

                    // Rows with a blank NCR still create their group but add nothing, so a group
                    // can end with AiCount 0. Closure counts only an exact "Y".
                    if (!string.IsNullOrWhiteSpace(d.NcrNo) && groupedEvents[uniqueGroupingKey].Add(d.NcrNo))
                    {
                        grp.AiCount++;
                        if (d.ClosedOff == "Y")
                        {
                            grp.CoCount++;
                        }
                    }
                }

                // The final order is severity, then group name by the default string comparer.
                var summaryList = summaryDict.Values.OrderBy(s => s.AiType).ThenBy(s => s.GroupName).ToList();

                foreach (var grp in summaryList)
                {
                    // The open count and rate are filled in only after all rows are counted; 3
                    // closed of 7 gives 42.857, rounded to 42.9 with Math.Round's default to-even
                    // midpoint rule.
                    grp.OpenCount = grp.AiCount - grp.CoCount;
                    grp.ResolutionRatePct = grp.AiCount > 0
                        ? Math.Round((decimal)grp.CoCount / grp.AiCount * 100m, 1)
                        : 0m;
                }

                // Totals
                var distinctDetails = detailItems.GroupBy(x => string.IsNullOrWhiteSpace(x.NcrNo) ? (x.AutoNo, "") : (0, x.NcrNo)).Select(g => g.First()).ToList();
                // Totals collapse rows by NCR number when one exists, otherwise by AutoNo, keeping
                // the first row. The tuple keys (0, ncr) and (autoNo, "") keep the two kinds
                // apart, and an NCR in several groups counts once here. This grouping compares NCR
                // text case-sensitively, unlike the sets above.
                int totalRecords = distinctDetails.Count;
                int totalClosed = distinctDetails.Count(x => x.ClosedOff == "Y");
                int totalOpen = totalRecords - totalClosed;
                // Rounded the same way as the group rates; no records gives 0.
                decimal resolutionPct = totalRecords > 0
                    ? Math.Round((decimal)totalClosed / totalRecords * 100m, 1)
                    : 0m;

                // Types above 3 count in totalRecords but in none of these four buckets.
                int minorCount = distinctDetails.Count(x => x.AiType == 0);
                int majorCount = distinctDetails.Count(x => x.AiType == 1);
                int fatalityCount = distinctDetails.Count(x => x.AiType == 2);
                int multipleFatalitiesCount = distinctDetails.Count(x => x.AiType == 3);

                int minorClosed = distinctDetails.Count(x => x.AiType == 0 && x.ClosedOff == "Y");
                int majorClosed = distinctDetails.Count(x => x.AiType == 1 && x.ClosedOff == "Y");
                int fatalityClosed = distinctDetails.Count(x => x.AiType == 2 && x.ClosedOff == "Y");
                int multipleFatalitiesClosed = distinctDetails.Count(x => x.AiType == 3 && x.ClosedOff == "Y");

                // Returns null if companyinfo is empty; the dynamic row is passed to the response
                // as it is.
                var company = await connection.QueryFirstOrDefaultAsync(@"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1");

                // Any fleetType other than 0 or 1 is labelled ALL FLEET. The sub code suffix
                // depends only on subCode, not on fleetType.
                string fleetText = fleetType == 0 ? "OWN FLEET" : (fleetType == 1 ? "SUBS FLEET" : "ALL FLEET");
                if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                {
                    fleetText += $" ({subCode})";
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
                    // If no site matches or its description is blank, the header keeps "ALL
                    // SITES".
                    string? sName = await connection.QueryFirstOrDefaultAsync<string>("SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo", new { SiteNo = siteCode.Value });
                    if (!string.IsNullOrWhiteSpace(sName))
                    {
                        siteText = sName;
                    }
                }

                // The range text shows the computed bounds as dd/MM/yyyy, so a blank dateTo shows
                // today's date.
                var response = new AiSeverityReportResponseDto
                {
                    DateRangeText = $"{dFrom:dd/MM/yyyy} to {dTo:dd/MM/yyyy}",
                    SiteText = siteText,
                    FleetText = fleetText,
                    GroupText = groupText,
                    Company = company,
                    Details = detailItems,
                    Summaries = summaryList,
                    Totals = new AiSeverityReportTotalsDto
                    {
                        TotalRecords = totalRecords,
                        TotalClosed = totalClosed,
                        TotalOpen = totalOpen,
                        ResolutionRatePct = resolutionPct,
                        MinorCount = minorCount,
                        MajorCount = majorCount,
                        FatalityCount = fatalityCount,
                        MultipleFatalitiesCount = multipleFatalitiesCount,
                        MinorClosed = minorClosed,
                        MajorClosed = majorClosed,
                        FatalityClosed = fatalityClosed,
                        MultipleFatalitiesClosed = multipleFatalitiesClosed
                    }
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, inside an anonymous object with a fixed
                // heading.
                return StatusCode(500, new { message = "Error loading Severity report", error = ex.Message });
            }
        }
    }
}
