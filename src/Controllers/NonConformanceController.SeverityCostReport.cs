/*
 * Builds a severity and cost report for incident register rows in a date range, filtered by site,
 * fleet or sub code, and an optional drill-down key. One joined query returns a row per incident,
 * cost line and related company, vehicle or employee record, and each row becomes a detail item.
 * The detail items are then folded into per-group summaries and overall totals. costKeyOf tags
 * every detail item with its incident and cost line, so that any cost is added once even when the
 * joins repeat it, while incident counts use distinct NCR numbers. A company header, text labels
 * for the filters and every collection go back in one response, and any exception becomes a 500
 * response.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using Dapper;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class NonConformanceController : ControllerBase
{
    /// <summary>
    /// groupBy values 0 to 3 group by company, client, vehicle or driver, and any other value (the
    /// default 4) groups by severity alone. fleetType 0 and 1 filter on the company sub code. Other
    /// values add no fleet filter unless fleetType is 2 and a sub code is given.
    /// </summary>
    [HttpGet("severity-cost-report")]
    public async Task<IActionResult> GetSeverityCostReport(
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
            // The using declaration keeps one connection open for the report query, the company
            // query and the site name query, and disposes it when the try block ends.
            using var connection = _dbConnectionFactory.CreateConnection();

            // A blank dateFrom defaults to 1 January of the current year. A string DateTime.Parse
            // cannot read throws, and the catch block turns that into the 500 response.
            DateTime dFrom = !string.IsNullOrWhiteSpace(dateFrom) ? DateTime.Parse(dateFrom) : new DateTime(DateTime.Now.Year, 1, 1);
            // A given dateTo is moved to the last tick of that day (23:59:59.9999999), so the <=
            // comparison takes in the whole day. A blank dateTo means the current moment.
            DateTime dTo = !string.IsNullOrWhiteSpace(dateTo) ? DateTime.Parse(dateTo).Date.AddDays(1).AddTicks(-1) : DateTime.Now;

            // Every join is a LEFT OUTER JOIN, so incidents with no company, vehicle, employee or
            // cost rows still appear. Each extra matching row multiplies the result, and DISTINCT
            // only removes rows that are identical in every column. IFNULL prefers the
            // registration and employee on the cost line over the vehicle and employee tables. A
            // NULL AITYPE fails the >= 0 test, so rows with no severity are left out.
            var sql = @"
                    SELECT DISTINCT
                        ar.AUTONO AS AutoNo,
                        c.AUTOINC AS CostId,
                        ar.NCRNO AS NcrNo,
                        ar.AIDATE AS AiDate,
                        IFNULL(ar.AITYPE, 0) AS AiType,
                        ar.DEBCODE AS DebCode,
                        ci.DEB_NAME AS DebName,
                        ac.SUBCODE AS SubCode,
                        si.CRNAME AS SubName,
                        IFNULL(c.REGNO, av.TRUCKREG) AS RegNo,
                        IFNULL(c.EMPNO, ae.DRIVERNO) AS DriverCode,
                        d.FULLNAMES AS DriverName,
                        IFNULL(ar.CLOSEDOFF, 'N') AS ClosedOff,
                        IFNULL(c.AMOUNTEXCL, 0) AS Cost,
                        c.DESCRIPTION AS CostDesc,
                        ct.DESCRIPTION AS CostType,
                        s.DESCRIPTION AS SiteName,
                        c.QUOTENO AS QuoteNo,
                        c.ORDERNO AS OrderNo,
                        c.INVOICENO AS InvoiceNo
                    FROM airegister ar
                    LEFT OUTER JOIN aicompanies ac ON ac.AINO = ar.AUTONO
                    LEFT OUTER JOIN subgeneralinfo si ON si.CRNUMBER = ac.SUBCODE
                    LEFT OUTER JOIN aivehicles av ON av.AINO = ar.AUTONO
                    LEFT OUTER JOIN aiemployees ae ON ae.AINO = ar.AUTONO
                    LEFT OUTER JOIN clients_info ci ON ci.DEB_CODE = ar.DEBCODE
                    LEFT OUTER JOIN aicosts c ON c.AINO = ar.AUTONO
                    LEFT OUTER JOIN drivers d ON d.DRIVERNO = c.EMPNO
                    LEFT OUTER JOIN aicosttypes ct ON ct.AUTONO = c.COSTTYPE
                    LEFT OUTER JOIN sites s ON s.CODE = ar.SITENO
                    WHERE ar.AITYPE >= 0 AND ar.AIDATE >= @DateFrom AND ar.AIDATE <= @DateTo";

            // Each filter is appended as another AND condition after the base WHERE and before the
            // ORDER BY. Caller values go in only as Dapper parameters.
            var qSql = new StringBuilder(sql);
            var dynamicParams = new DynamicParameters();
            dynamicParams.Add("DateFrom", dFrom);
            dynamicParams.Add("DateTo", dTo);

            // 1. Site filter
            if (siteCode.HasValue && siteCode.Value > 0)
            {
                // Only a positive site code filters. Null or 0 means all sites.
                qSql.Append(" AND ar.SITENO = @SiteCode");
                dynamicParams.Add("SiteCode", siteCode.Value);
            }

            // 2. Fleet Type & Subcode filter
            if (fleetType == 0)
            {
                // The OR IS NULL keeps incidents with no company row, because the left join leaves
                // SUBCODE NULL for them.
                qSql.Append(" AND (ac.SUBCODE = '999999' OR ac.SUBCODE IS NULL)");
            }
            else if (fleetType == 1)
            {
                // A blank sub code or "ALL" means any company other than 999999. A real sub code
                // narrows the rows to that company only.
                if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                {
                    qSql.Append(" AND ac.SUBCODE = @SubCode");
                    dynamicParams.Add("SubCode", subCode);
                }
                else
                {
                    // The IS NOT NULL also drops incidents with no company row.
                    qSql.Append(" AND ac.SUBCODE <> '999999' AND ac.SUBCODE IS NOT NULL");
                }
            }
            else if (fleetType == 2 && !string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
            {
                // For fleetType 2, a blank sub code or "ALL" adds no condition, so every fleet is
                // included.
                qSql.Append(" AND ac.SUBCODE = @SubCode");
                dynamicParams.Add("SubCode", subCode);
            }

            // 3. Drill down filter (groupBy)
            if (groupBy == 1 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
            {
                // Drill-down filtering applies only to groupBy 1 to 3. A filterKey sent with any
                // other groupBy is ignored by the query.
                qSql.Append(" AND ar.DEBCODE = @DebCode");
                dynamicParams.Add("DebCode", filterKey);
            }
            else if (groupBy == 2 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
            {
                // An incident row stays if either the vehicle table or its cost line carries the
                // registration. Joined rows of the same incident where neither matches are
                // dropped.
                qSql.Append(" AND (av.TRUCKREG = @RegNo OR c.REGNO = @RegNo)");
                dynamicParams.Add("RegNo", filterKey);
            }
            else if (groupBy == 3 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
            {
                qSql.Append(" AND (ae.DRIVERNO = @DriverNo OR c.EMPNO = @DriverNo)");
                dynamicParams.Add("DriverNo", filterKey);
            }

            // 4. Sort ordering
            switch (groupBy)
            {
                // Rows are sorted by severity, then NCR number, then the grouping column. This
                // order fixes the order of Details and the first-seen order used for AutoNr.
                // Summaries are sorted again later.
                case 0:
                    qSql.Append(" ORDER BY ar.AITYPE, ar.NCRNO, ac.SUBCODE");
                    break;
                case 1:
                    qSql.Append(" ORDER BY ar.AITYPE, ar.NCRNO, ar.DEBCODE");
                    break;
                case 2:
                    qSql.Append(" ORDER BY ar.AITYPE, ar.NCRNO, av.TRUCKREG");
                    break;
                case 3:
                    qSql.Append(" ORDER BY ar.AITYPE, ar.NCRNO, ae.DRIVERNO");
                    break;
                default:
                    qSql.Append(" ORDER BY ar.AITYPE, ar.NCRNO");
                    break;
            }

            // Rows come back as dynamic objects whose properties are the column aliases in the
            // SELECT.
            var results = await connection.QueryAsync<dynamic>(qSql.ToString(), dynamicParams);
            var resultsList = results.ToList();

            var detailItems = new List<AiSeverityCostReportItemDto>();
            // Maps each detail item to its incident-plus-cost-line key. The summaries and totals
            // use it to add a cost line once.
            var costKeyOf = new Dictionary<AiSeverityCostReportItemDto, string>();
            foreach (var r in resultsList)
            {
                int autoNo = Convert.ToInt32(r.AutoNo);
                string ncrNo = r.NcrNo?.ToString() ?? "";
                // Any type outside 0 to 3 still gets a name ("SEVERITY n") through the default
                // case below.
                int aiType = r.AiType != null ? Convert.ToInt32(r.AiType) : 0;
                
                string aiTypeName;
                switch (aiType)
                {
                    case 0: aiTypeName = "MINOR"; break;
                    case 1: aiTypeName = "MAJOR"; break;
                    case 2: aiTypeName = "FATALITY"; break;
                    case 3: aiTypeName = "MULTIPLE FATALITIES"; break;
                    default: aiTypeName = $"SEVERITY {aiType}"; break;
                }

                decimal cost = 0;
                if (r.Cost != null)
                {
                    // The cost is parsed from its text form. If the parse fails, TryParse leaves
                    // cost at 0.
                    decimal.TryParse(r.Cost.ToString(), out cost);
                }

                // Missing values default to "N" for ClosedOff and "MAIN" for SiteName. The other
                // text fields stay null.
                detailItems.Add(new AiSeverityCostReportItemDto
                {
                    AutoNo = autoNo,
                    AiType = aiType,
                    AiTypeName = aiTypeName,
                    NcrNo = ncrNo,
                    AiDate = r.AiDate != null ? Convert.ToDateTime(r.AiDate) : null,
                    DebCode = r.DebCode?.ToString(),
                    DebName = r.DebName?.ToString(),
                    SubCode = r.SubCode?.ToString(),
                    SubName = r.SubName?.ToString(),
                    RegNo = r.RegNo?.ToString(),
                    DriverCode = r.DriverCode?.ToString(),
                    DriverName = r.DriverName?.ToString(),
                    ClosedOff = r.ClosedOff?.ToString() ?? "N",
                    Cost = cost,
                    CostDesc = r.CostDesc?.ToString(),
                    CostType = r.CostType?.ToString(),
                    SiteName = r.SiteName?.ToString() ?? "MAIN",
                    QuoteNo = r.QuoteNo?.ToString(),
                    OrderNo = r.OrderNo?.ToString(),
                    InvoiceNo = r.InvoiceNo?.ToString()
                });
                costKeyOf[detailItems[^1]] = $"{autoNo}|{r.CostId}";
            }

            // Build Summaries
            var summaryDictionary = new Dictionary<string, AiSeverityCostSummaryGroupDto>(StringComparer.OrdinalIgnoreCase);
            // Holds the NCR numbers already counted in each summary group, compared without regard
            // to case, so an incident is counted once per group.
            var uniqueNcrNrsPerGroup = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Holds the cost-line keys already added to each group's cost.
            var countedCostsPerGroup = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Numbers summaries in the order they are first met, which follows the SQL ordering.
            // After the sort below the numbers may not run in sequence.
            int autoNr = 1;

            foreach (var d in detailItems)
            {
                int severityType = d.AiType;
                string severityName = d.AiTypeName;

                string groupKey = "";
                string groupName = "";

                switch (groupBy)
                {
                    case 0:
                        // A blank sub code falls back to 999999, so incidents with no company row
                        // share a group with the sub code 999999, labelled OWN FLEET unless a name
                        // exists.
                        groupKey = !string.IsNullOrWhiteSpace(d.SubCode) ? d.SubCode : "999999";
                        groupName = !string.IsNullOrWhiteSpace(d.SubName) ? d.SubName : (groupKey == "999999" ? "OWN FLEET" : groupKey);
                        break;
                    case 1:
                        groupKey = !string.IsNullOrWhiteSpace(d.DebCode) ? d.DebCode : "UNASSIGNED";
                        groupName = !string.IsNullOrWhiteSpace(d.DebName) ? d.DebName : groupKey;
                        break;
                    case 2:
                        groupKey = !string.IsNullOrWhiteSpace(d.RegNo) ? d.RegNo : "UNASSIGNED";
                        // A vehicle group is named by its registration itself. The code has no
                        // separate vehicle name to use.
                        groupName = !string.IsNullOrWhiteSpace(d.RegNo) ? d.RegNo : "Unassigned Vehicle";
                        break;
                    case 3:
                        groupKey = !string.IsNullOrWhiteSpace(d.DriverCode) ? d.DriverCode : "UNASSIGNED";
                        // The name falls back to "Driver #" plus the code when there is no name,
                        // and to "Unassigned Driver" when there is no code either.
                        groupName = !string.IsNullOrWhiteSpace(d.DriverName) ? d.DriverName : (!string.IsNullOrWhiteSpace(d.DriverCode) ? "Driver #" + d.DriverCode : "Unassigned Driver");
                        break;
                    default:
                        // Using the severity number as the key gives one summary per severity.
                        groupKey = severityType.ToString();
                        groupName = severityName;
                        break;
                }

                // The severity is part of the key, so one client with incidents of two severities
                // produces two summaries, for example "0_X" and "1_X".
                string uniqueKey = $"{severityType}_{groupKey}";
                if (!summaryDictionary.TryGetValue(uniqueKey, out var summary))
                {
                    // The descriptive fields are copied from the first row seen for the group.
                    // Later rows of the group do not change them.
                    summary = new AiSeverityCostSummaryGroupDto
                    {
                        AutoNr = autoNr++,
                        AiType = severityType,
                        AiTypeName = severityName,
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
                        Cost = 0,
                        AvgCostPerAi = 0,
                        ResolutionRatePct = 0
                    };
                    summaryDictionary[uniqueKey] = summary;
                    uniqueNcrNrsPerGroup[uniqueKey] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Cost keys are built from numbers, so the default comparer is enough here.
                    countedCostsPerGroup[uniqueKey] = new HashSet<string>();
                }

                // An incident appears once per joined cost line and distinct company, client,
                // registration or driver, so counts use distinct NCR numbers per group. Rows with a
                // blank NCR number add cost but are not counted.
                if (!string.IsNullOrWhiteSpace(d.NcrNo) && uniqueNcrNrsPerGroup[uniqueKey].Add(d.NcrNo))
                {
                    // CoCount is read from the first row of each NCR in the group. This relies on
                    // ClosedOff being the same on every joined row of one incident.
                    summary.AiCount += 1;
                    if (d.ClosedOff == "Y")
                        summary.CoCount += 1;
                }

                // Cost is added once per cost line in the group, so repeats of a line on other
                // joined rows add nothing.
                if (countedCostsPerGroup[uniqueKey].Add(costKeyOf[d])) summary.Cost += d.Cost;
            }

            // Summaries are ordered by severity and then by group name, not by AutoNr.
            var summaryList = summaryDictionary.Values.OrderBy(s => s.AiType).ThenBy(s => s.GroupName).ToList();
            foreach (var s in summaryList)
            {
                // For example, AiCount 4, CoCount 3 and Cost 1000 give OpenCount 1, AvgCostPerAi
                // 250.00 and ResolutionRatePct 75.0. The decimal cast keeps 3/4 from becoming 0 by
                // integer division.
                s.OpenCount = s.AiCount - s.CoCount;
                s.AvgCostPerAi = s.AiCount > 0 ? Math.Round(s.Cost / s.AiCount, 2) : 0;
                s.ResolutionRatePct = s.AiCount > 0 ? Math.Round((decimal)s.CoCount / s.AiCount * 100, 1) : 0;
            }

            // Totals
            var uniqueRecords = detailItems.GroupBy(x => string.IsNullOrWhiteSpace(x.NcrNo) ? (x.AutoNo, "") : (0, x.NcrNo)).Select(g => g.First()).ToList();

            // Incidents are grouped by NCR number when they have one, and by AutoNo otherwise.
            // Unlike the summaries, this NCR grouping is case-sensitive. The first row of each
            // incident supplies its severity and closed state for the counts below.
            int totalRecords = uniqueRecords.Count;
            int totalClosed = uniqueRecords.Count(x => x.ClosedOff == "Y");
            int totalOpen = totalRecords - totalClosed;
            // Summed over one row per cost line, not distinct incidents, so a cost line repeated
            // by the company, vehicle or employee joins adds its amount once.
            var costLineRows = detailItems.GroupBy(x => costKeyOf[x]).Select(g => g.First()).ToList();
            // totalCost matches the sum of the summary costs only when each cost line falls into a
            // single group. A cost line that joins into several groups is added once in each of
            // those summaries.
            decimal totalCost = costLineRows.Sum(x => x.Cost);
            // Averages divide total cost by distinct incidents, with 2 decimals, and return 0
            // when there are no incidents.
            decimal avgCostPerRecord = totalRecords > 0 ? Math.Round(totalCost / totalRecords, 2) : 0;
            decimal resolutionPct = totalRecords > 0 ? Math.Round((decimal)totalClosed / totalRecords * 100, 1) : 0;

            // Only severities 0 to 3 have their own buckets. Any other severity still counts in
            // the overall totals.
            int minorCount = uniqueRecords.Count(x => x.AiType == 0);
            int majorCount = uniqueRecords.Count(x => x.AiType == 1);
            int fatalityCount = uniqueRecords.Count(x => x.AiType == 2);
            int multipleFatalitiesCount = uniqueRecords.Count(x => x.AiType == 3);

            // Costs per severity are summed over the same one-row-per-cost-line set as totalCost.
            decimal minorCost = costLineRows.Where(x => x.AiType == 0).Sum(x => x.Cost);
            decimal majorCost = costLineRows.Where(x => x.AiType == 1).Sum(x => x.Cost);
            decimal fatalityCost = costLineRows.Where(x => x.AiType == 2).Sum(x => x.Cost);
            decimal multipleFatalitiesCost = costLineRows.Where(x => x.AiType == 3).Sum(x => x.Cost);

            // Closed counts per severity use the same distinct incidents as the counts above.
            int minorClosed = uniqueRecords.Count(x => x.AiType == 0 && x.ClosedOff == "Y");
            int majorClosed = uniqueRecords.Count(x => x.AiType == 1 && x.ClosedOff == "Y");
            int fatalityClosed = uniqueRecords.Count(x => x.AiType == 2 && x.ClosedOff == "Y");
            int multipleFatalitiesClosed = uniqueRecords.Count(x => x.AiType == 3 && x.ClosedOff == "Y");

            // Company
            var company = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1");

            // Any fleetType other than 0 or 1 is labelled "ALL FLEET".
            string fleetText = fleetType == 0 ? "OWN FLEET" : (fleetType == 1 ? "SUBS FLEET" : "ALL FLEET");
            // The sub code is appended to the label whenever one is given, whatever the fleetType.
            if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
            {
                fleetText += " (" + subCode + ")";
            }

            string groupText;
            switch (groupBy)
            {
                // These labels follow the same groupBy values as the grouping switch above.
                case 0: groupText = "GROUP BY COMPANY"; break;
                case 1: groupText = "GROUP BY CLIENT"; break;
                case 2: groupText = "GROUP BY VEHICLE"; break;
                case 3: groupText = "GROUP BY DRIVER"; break;
                default: groupText = "OVERALL (BY SEVERITY)"; break;
            }

            // The label stays "ALL SITES" when no positive site code is given or the lookup
            // returns no name.
            string siteText = "ALL SITES";
            if (siteCode.HasValue && siteCode.Value > 0)
            {
                // This is a separate query after the main one, made only for the label. The site
                // filter itself was applied by SITENO in the main query.
                var siteName = await connection.QueryFirstOrDefaultAsync<string>("SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo", new { SiteNo = siteCode.Value });
                if (!string.IsNullOrWhiteSpace(siteName))
                {
                    siteText = siteName;
                }
            }

            // The date range text shows the dates as actually used, after the defaults and the
            // end-of-day adjustment. Company is null when companyinfo has no row.
            var reportResponse = new AiSeverityCostReportResponseDto
            {
                DateRangeText = $"{dFrom:dd/MM/yyyy} to {dTo:dd/MM/yyyy}",
                SiteText = siteText,
                FleetText = fleetText,
                GroupText = groupText,
                Company = company,
                Details = detailItems,
                Summaries = summaryList,
                Totals = new AiSeverityCostReportTotalsDto
                {
                    TotalRecords = totalRecords,
                    TotalClosed = totalClosed,
                    TotalOpen = totalOpen,
                    TotalCost = totalCost,
                    AvgCostPerRecord = avgCostPerRecord,
                    ResolutionRatePct = resolutionPct,
                    MinorCount = minorCount,
                    MajorCount = majorCount,
                    FatalityCount = fatalityCount,
                    MultipleFatalitiesCount = multipleFatalitiesCount,
                    MinorCost = minorCost,
                    MajorCost = majorCost,
                    FatalityCost = fatalityCost,
                    MultipleFatalitiesCost = multipleFatalitiesCost,
                    MinorClosed = minorClosed,
                    MajorClosed = majorClosed,
                    FatalityClosed = fatalityClosed,
                    MultipleFatalitiesClosed = multipleFatalitiesClosed
                }
            };

            // Details keep every joined row. Summaries and totals carry the deduplicated counts
            // and costs.
            return Ok(reportResponse);
        }
        catch (Exception ex)
        {
            // Any failure is returned as a 500 with the exception message in the error field.
            return StatusCode(500, new { message = "Error loading Severity Cost report", error = ex.Message });
        }
    }
}
