/*
 * Builds a causes report for non-conformance records in a date range. The request filters are
 * turned into one SQL query, and its joined rows are read with Dapper. Repeated join rows are
 * dropped, and each record is typed from its incident, accident and NCR flags. The detail list is
 * then folded into summary rows keyed by cause and group, and the totals come from the same list
 * deduped by NcrNo. All queries share the one connection from the factory. Filters must be
 * appended before the ORDER BY, and summary rates are filled in only after every item has been
 * counted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// groupBy 0 is company, 1 client, 2 vehicle and 3 driver, while 4 or any other value means
        /// overall by cause. fleetType 0 is own fleet, 1 subcontractors and 2 all; any other value
        /// adds no fleet filter. A blank subCode or filterKey, or the value "ALL", applies no
        /// filter.
        /// </summary>
        [HttpGet("causes-report")]
        public async Task<IActionResult> GetCausesReport(
            [FromQuery] string dateFrom,
            [FromQuery] string dateTo,
            [FromQuery] int fleetType = 2,
            [FromQuery] int groupBy = 4,
            [FromQuery] int? siteCode = null,
            [FromQuery] string subCode = null,
            [FromQuery] string filterKey = null)
        {
            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // With no dateFrom the range starts on 1 January of the current year. A string
                    // that DateTime.Parse cannot read throws, and the catch below turns that into
                    // a 500.
                    DateTime dFrom = !string.IsNullOrWhiteSpace(dateFrom) ? DateTime.Parse(dateFrom) : new DateTime(DateTime.Now.Year, 1, 1);
                    // The end moves to the last tick of the given day, so the inclusive <= covers
                    // that whole day: a plain day becomes 23:59:59.9999999 of it. Any time part in
                    // dateTo is dropped first. With no dateTo the range ends now.
                    DateTime dTo = !string.IsNullOrWhiteSpace(dateTo) ? DateTime.Parse(dateTo).Date.AddDays(1).AddTicks(-1) : DateTime.Now;

                    // Every join is LEFT OUTER, so a record with several company, vehicle or
                    // employee rows comes back once per combination; the dedupe below relies on
                    // this. IFNULL supplies a cause name when no aitypes row matches.
                    var sql = new System.Text.StringBuilder(@"
                    SELECT 
                        ar.AUTONO AS AutoNo,
                        ar.NCRNO AS NcrNo,
                        ar.AIDATE AS AiDate,
                        ar.NCRINCIDENT AS NcrIncident,
                        ar.NCRACCIDENT AS NcrAccident,
                        ar.NCRNCR AS NcrNcr,
                        ar.AICAUSETYPE AS CauseCode,
                        IFNULL(arc.NAME, 'UNSPECIFIED CAUSE') AS CauseName,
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
                    LEFT OUTER JOIN aitypes arc ON arc.`NO` = ar.AICAUSETYPE
                    LEFT OUTER JOIN clients_info ci ON ci.DEB_CODE = ar.DEBCODE
                    LEFT OUTER JOIN drivers d ON d.DRIVERNO = ae.DRIVERNO
                    LEFT OUTER JOIN sites s ON s.CODE = ar.SITENO
                    WHERE ar.AIDATE >= @DateFrom AND ar.AIDATE <= @DateTo");

                    // Caller values go in only as Dapper parameters; the appended SQL fragments
                    // are fixed text.
                    var parameters = new DynamicParameters();
                    parameters.Add("DateFrom", dFrom);
                    parameters.Add("DateTo", dTo);

                    // A siteCode of zero, a negative one or none at all leaves every site in.
                    if (siteCode.HasValue && siteCode.Value > 0)
                    {
                        sql.Append(" AND ar.SITENO = @SiteCode");
                        parameters.Add("SiteCode", siteCode.Value);
                    }

                    if (fleetType == 0) // OWN
                    {
                        // Own fleet is company code '999999' or no aicompanies row at all, because
                        // the left join yields NULL there.
                        sql.Append(" AND (ac.SUBCODE = '999999' OR ac.SUBCODE IS NULL)");
                    }
                    else if (fleetType == 1) // SUBS
                    {
                        if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                        {
                            sql.Append(" AND ac.SUBCODE = @SubCode");
                            parameters.Add("SubCode", subCode);
                        }
                        else
                        {
                            // With no specific subcontractor, every non-own company row matches.
                            // Records with no company row drop out here.
                            sql.Append(" AND ac.SUBCODE <> '999999' AND ac.SUBCODE IS NOT NULL");
                        }
                    }
                    else if (fleetType == 2) // ALL
                    {
                        // With the all-fleet type, a named subcontractor still narrows the rows.
                        if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                        {
                            sql.Append(" AND ac.SUBCODE = @SubCode");
                            parameters.Add("SubCode", subCode);
                        }
                    }

                    // filterKey is used only for client, vehicle and driver grouping. For company
                    // grouping subCode does the narrowing, and overall mode ignores filterKey.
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

                    // Every ordering starts with cause and NCR number, and only the final tiebreak
                    // column follows the grouping.
                    switch (groupBy)
                    {
                        case 0: // COMPANY
                            sql.Append(" ORDER BY ar.AICAUSETYPE, ar.NCRNO, ac.SUBCODE");
                            break;
                        case 1: // CLIENT
                            sql.Append(" ORDER BY ar.AICAUSETYPE, ar.NCRNO, ar.DEBCODE");
                            break;
                        case 2: // VEHICLE
                            sql.Append(" ORDER BY ar.AICAUSETYPE, ar.NCRNO, av.TRUCKREG");
                            break;
                        case 3: // DRIVER
                            sql.Append(" ORDER BY ar.AICAUSETYPE, ar.NCRNO, ae.DRIVERNO");
                            break;
                        case 4: // CAUSES OVERALL
                        default:
                            sql.Append(" ORDER BY ar.AICAUSETYPE, ar.NCRNO");
                            break;
                    }

                    // Rows are dynamic, so the members read below are the SQL aliases above.
                    var rawResults = (await connection.QueryAsync<dynamic>(sql.ToString(), parameters)).ToList();

                    var detailItems = new List<AiCausesReportItemDto>();
                    // Holds one signature per kept row, compared without regard to case.
                    var incidentProcessedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var r in rawResults)
                    {
                        int autoNo = Convert.ToInt32(r.AutoNo);
                        string ncrNo = r.NcrNo?.ToString() ?? "";
                        string ncrIncident = r.NcrIncident?.ToString() ?? "N";
                        string ncrAccident = r.NcrAccident?.ToString() ?? "N";
                        string ncrNcr = r.NcrNcr?.ToString() ?? "N";

                        // Any flag mix not listed below stays type 2. That covers all three N, all
                        // three Y, and incident with accident. Flags must be exactly "Y" or "N",
                        // and a null flag counts as "N". Example: incident Y, accident N, NCR Y
                        // gives type 3.
                        int aiType = 2;
                        string typeStr = "NON-CONFORMANCE";
                        if (ncrIncident == "Y" && ncrAccident == "N" && ncrNcr == "N")
                        {
                            aiType = 0;
                            typeStr = "INCIDENT";
                        }
                        else if (ncrIncident == "N" && ncrAccident == "Y" && ncrNcr == "N")
                        {
                            aiType = 1;
                            typeStr = "ACCIDENT";
                        }
                        else if (ncrIncident == "N" && ncrAccident == "N" && ncrNcr == "Y")
                        {
                            aiType = 2;
                            typeStr = "NON-CONFORMANCE";
                        }
                        else if (ncrIncident == "Y" && ncrAccident == "N" && ncrNcr == "Y")
                        {
                            aiType = 3;
                            typeStr = "INCIDENT / NCR";
                        }
                        else if (ncrIncident == "N" && ncrAccident == "Y" && ncrNcr == "Y")
                        {
                            aiType = 4;
                            typeStr = "ACCIDENT / NCR";
                        }

                        // A missing cause type stays null here; the summary step later treats it
                        // as code 0.
                        int? causeCode = r.CauseCode != null ? Convert.ToInt32(r.CauseCode) : null;
                        string causeName = r.CauseName?.ToString() ?? "UNSPECIFIED CAUSE";
                        string subC = r.SubCode?.ToString() ?? "";
                        string subN = r.SubName?.ToString();
                        string debC = r.DebCode?.ToString() ?? "";
                        string debN = r.DebName?.ToString();
                        string regNo = r.RegNo?.ToString() ?? "";
                        string driverC = r.DriverCode?.ToString() ?? "";
                        string driverN = r.DriverName?.ToString();

                        // Skip duplicate rows of the same incident produced by the joins
                        string incidentSignature = $"{autoNo}_{groupBy}_{subC}_{debC}_{regNo}_{driverC}";
                        // The signature holds groupBy, but groupBy is the same for the whole
                        // request, so rows are told apart by AutoNo and the four codes. Rows that
                        // differ only in columns outside the signature are dropped. A record with
                        // two vehicles still yields two detail items, even in overall mode.
                        if (!incidentProcessedSet.Add(incidentSignature))
                            continue;

                        // A record with no matching site row is shown as "MAIN".
                        detailItems.Add(new AiCausesReportItemDto
                        {
                            AutoNo = autoNo,
                            CauseCode = causeCode,
                            CauseName = causeName,
                            NcrNo = ncrNo,
                            AiDate = r.AiDate != null ? Convert.ToDateTime(r.AiDate) : null,
                            AiType = aiType,
                            AiTypeName = typeStr,
                            DebCode = debC,
                            DebName = debN,
                            SubCode = subC,
                            SubName = subN,
                            RegNo = regNo,
                            DriverCode = driverC,
                            DriverName = driverN,
                            ClosedOff = r.ClosedOff?.ToString() ?? "N",
                            SiteName = r.SiteName?.ToString() ?? "MAIN"
                        });
                    }

                    // Summary rows are keyed by "cause_group". auditIncidentsSet keeps the NCR
                    // numbers already counted for each key, so an NCR counts once per summary row
                    // even when it has several detail items there.
                    var summaryDict = new Dictionary<string, AiCausesSummaryGroupDto>(StringComparer.OrdinalIgnoreCase);
                    var auditIncidentsSet = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

                    foreach (var item in detailItems)
                    {
                        // A null cause code folds into 0, so all unspecified causes share one
                        // bucket.
                        int cCode = item.CauseCode ?? 0;
                        string cName = !string.IsNullOrWhiteSpace(item.CauseName) ? item.CauseName : "UNSPECIFIED CAUSE";

                        string groupKey = "";
                        string groupName = "";

                        switch (groupBy)
                        {
                            case 0: // COMPANY breakdown within cause
                                // A blank subcontractor is keyed as '999999' and named "OWN
                                // FLEET". Any other code with no name falls back to the code
                                // itself.
                                groupKey = !string.IsNullOrWhiteSpace(item.SubCode) ? item.SubCode : "999999";
                                groupName = !string.IsNullOrWhiteSpace(item.SubName) ? item.SubName : (groupKey == "999999" ? "OWN FLEET" : groupKey);
                                break;
                            case 1: // CLIENT breakdown within cause
                                groupKey = !string.IsNullOrWhiteSpace(item.DebCode) ? item.DebCode : "UNASSIGNED";
                                groupName = !string.IsNullOrWhiteSpace(item.DebName) ? item.DebName : groupKey;
                                break;
                            case 2: // VEHICLE breakdown within cause
                                groupKey = !string.IsNullOrWhiteSpace(item.RegNo) ? item.RegNo : "UNASSIGNED";
                                groupName = !string.IsNullOrWhiteSpace(item.RegNo) ? item.RegNo : "Unassigned Vehicle";
                                break;
                            case 3: // DRIVER breakdown within cause
                                groupKey = !string.IsNullOrWhiteSpace(item.DriverCode) ? item.DriverCode : "UNASSIGNED";
                                groupName = !string.IsNullOrWhiteSpace(item.DriverName) ? item.DriverName : (!string.IsNullOrWhiteSpace(item.DriverCode) ? ("Driver #" + item.DriverCode) : "Unassigned Driver");
                                break;
                            case 4: // OVERALL
                            default:
                                // In overall mode the group is the cause itself, so cause 5 gives
                                // the key "5_5".
                                groupKey = cCode.ToString();
                                groupName = cName;
                                break;
                        }

                        // Example: cause 5 in vehicle grouping with registration ABC123 gives the
                        // key "5_ABC123".
                        string subKey = $"{cCode}_{groupKey}";

                        if (!summaryDict.TryGetValue(subKey, out var summaryRow))
                        {
                            // The code columns are copied from whichever item first creates the
                            // row, so in other grouping modes they reflect only that item.
                            summaryRow = new AiCausesSummaryGroupDto
                            {
                                CauseCode = cCode,
                                CauseName = cName,
                                GroupKey = groupKey,
                                GroupName = groupName,
                                SubCode = item.SubCode,
                                DebCode = item.DebCode,
                                TruckReg = item.RegNo,
                                DriverNo = item.DriverCode,
                                AiCount = 0,
                                CoCount = 0,
                                OpenCount = 0,
                                ResolutionRatePct = 0
                            };
                            summaryDict[subKey] = summaryRow;
                            auditIncidentsSet[subKey] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        }

                        // Items with a blank NcrNo still create a summary row but never add to its
                        // counts. Closed means ClosedOff is exactly "Y".
                        if (!string.IsNullOrWhiteSpace(item.NcrNo) && auditIncidentsSet[subKey].Add(item.NcrNo))
                        {
                            summaryRow.AiCount++;
                            if (item.ClosedOff == "Y")
                            {
                                summaryRow.CoCount++;
                            }
                        }
                    }

                    // Sorting is by cause name and then group name, not by code.
                    var summaryList = summaryDict.Values
                        .OrderBy(s => s.CauseName)
                        .ThenBy(s => s.GroupName)
                        .ToList();

                    foreach (var row in summaryList)
                    {
                        // Example: AiCount 8 and CoCount 3 give OpenCount 5 and a rate of 37.5.
                        // The division is done in decimal, so 1 of 3 gives 33.3. Math.Round on a
                        // decimal rounds a midpoint to the even digit, and a row with no counted
                        // NCRs gets 0.
                        row.OpenCount = row.AiCount - row.CoCount;
                        row.ResolutionRatePct = row.AiCount > 0
                            ? Math.Round((decimal)row.CoCount / row.AiCount * 100, 1)
                            : 0;
                    }

                    // Overall totals dedupe by NcrNo, keeping the first item of each number, so a
                    // record counts once however many subcontractors, vehicles or drivers it
                    // carries. Records with a blank NcrNo are told apart by their AutoNo.
                    var overallAiNumbers = detailItems
                        .GroupBy(x => string.IsNullOrWhiteSpace(x.NcrNo) ? (x.AutoNo, "") : (0, x.NcrNo))
                        .Select(g => g.First())
                        .ToList();

                    // Unlike the summary counts, records with a blank NcrNo count here, one per
                    // AutoNo. Example: 10 records with 4 closed give 6 open and 40.0 percent.
                    int totalRecords = overallAiNumbers.Count;
                    int totalClosed = overallAiNumbers.Count(x => x.ClosedOff == "Y");
                    int totalOpen = totalRecords - totalClosed;
                    decimal resolutionPct = totalRecords > 0
                        ? Math.Round((decimal)totalClosed / totalRecords * 100, 1)
                        : 0;

                    // The top cause is counted over detail items, not distinct NCRs, so a record
                    // split across several vehicles or drivers counts more than once. On a tie,
                    // the cause met first wins because OrderByDescending is stable. An empty list
                    // gives "-" and 0.
                    var topCauseGroup = detailItems
                        .GroupBy(x => x.CauseName)
                        .OrderByDescending(g => g.Count())
                        .FirstOrDefault();

                    string topCauseName = topCauseGroup?.Key ?? "-";
                    int topCauseCount = topCauseGroup?.Count() ?? 0;

                    // Null cause codes count as 0, so every unspecified cause adds at most one to
                    // this total.
                    int totalDistinctCauses = detailItems.Select(x => x.CauseCode ?? 0).Distinct().Count();

                    var companySql = @"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1";
                    // When companyinfo is empty, company is null and is sent back as it is.
                    var company = await connection.QueryFirstOrDefaultAsync<dynamic>(companySql);

                    string fleetText = fleetType == 0 ? "OWN FLEET" : (fleetType == 1 ? "SUBS FLEET" : "ALL FLEET");
                    // The subcontractor suffix is added whatever the fleet type.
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

                    // The site name comes from a separate lookup; with no site filter, or no
                    // description found, the text stays "ALL SITES".
                    string siteText = "ALL SITES";
                    if (siteCode.HasValue && siteCode.Value > 0)
                    {
                        string sName = await connection.QueryFirstOrDefaultAsync<string>(
                            "SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo", new { SiteNo = siteCode.Value });
                        if (!string.IsNullOrWhiteSpace(sName)) siteText = sName;
                    }

                    // The end of the range prints as the chosen day itself, because only ticks
                    // were added to it.
                    return Ok(new AiCausesReportResponseDto
                    {
                        DateRangeText = $"{dFrom:dd/MM/yyyy} to {dTo:dd/MM/yyyy}",
                        SiteText = siteText,
                        FleetText = fleetText,
                        GroupText = groupText,
                        Company = company,
                        Details = detailItems,
                        Summaries = summaryList,
                        Totals = new AiCausesReportTotalsDto
                        {
                            TotalRecords = totalRecords,
                            TotalClosed = totalClosed,
                            TotalOpen = totalOpen,
                            TotalCauses = totalDistinctCauses,
                            ResolutionRatePct = resolutionPct,
                            TopCauseName = topCauseName,
                            TopCauseCount = topCauseCount
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a date that cannot be parsed, returns a 500 with the
                // exception message.
                return StatusCode(500, new { message = "Error loading Causes report", detail = ex.Message });
            }
        }
    }
}
