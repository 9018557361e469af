/*
 * Produces the types report for a date range. A single SQL query joins the register to its
 * companies, vehicles, employees, clients, drivers and sites, and appends filters and ordering
 * chosen by the fleet and group options. Each row is classified into one of five types from its
 * three Y/N flags and de-duplicated by a key that depends on the grouping. The unique rows then
 * feed per-type-per-group summaries and overall totals. The company header row and an optional
 * site name are read on the same connection, and everything goes back in one response object; any
 * exception becomes a 500 carrying its message.
 */
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// With the defaults, fleetType 2 applies no fleet restriction and groupType 4 falls
        /// through to the default branches below, giving an overall report grouped only by type.
        /// </summary>
        [HttpGet("types-report")]
        public async Task<IActionResult> GetTypesReport(
            [FromQuery] DateTime? dateFrom,
            [FromQuery] DateTime? dateTo,
            [FromQuery] int fleetType = 2,
            [FromQuery] string? subCode = null,
            [FromQuery] int groupType = 4,
            [FromQuery] string? clientCode = null,
            [FromQuery] string? truckReg = null,
            [FromQuery] string? driverNo = null,
            [FromQuery] int? siteNo = null,
            [FromQuery] int reportMode = 0)
        {
            try
            {
                // The using declaration keeps the connection open until the method returns, so the
                // company and site lookups further down reuse it.
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // A request with neither date covers the month up to today; either bound can be
                // supplied alone and the other still defaults.
                var dFrom = dateFrom ?? DateTime.Today.AddMonths(-1);
                var dTo = dateTo ?? DateTime.Today;

                // LEFT JOINs keep register rows that lack company, vehicle or employee links, but
                // an entry with several linked companies, vehicles or employees comes back as
                // several rows, which the key set below collapses.
                var sql = @"
                    SELECT 
                        ar.AUTONO AS AutoNo,
                        ar.NCRNO AS NcrNo,
                        ar.AIDATE AS AiDate,
                        ar.NCRINCIDENT AS NcrIncident,
                        ar.NCRACCIDENT AS NcrAccident,
                        ar.NCRNCR AS NcrNcr,
                        IFNULL(ar.CLOSEDOFF, 'N') AS ClosedOff,
                        ar.TITLE AS Title,
                        ar.DEBCODE AS DebCode,
                        ci.DEB_NAME AS DebName,
                        ac.SUBCODE AS SubCode,
                        si.CRNAME AS SubName,
                        av.TRUCKREG AS RegNo,
                        ae.DRIVERNO AS DriverCode,
                        d.FULLNAMES AS DriverName,
                        s.DESCRIPTION AS SiteName
                    FROM airegister ar
                    LEFT JOIN aicompanies ac ON ac.AINO = ar.AUTONO
                    LEFT JOIN subgeneralinfo si ON si.CRNUMBER = ac.SUBCODE
                    LEFT JOIN aivehicles av ON av.AINO = ar.AUTONO
                    LEFT JOIN aiemployees ae ON ae.AINO = ar.AUTONO
                    LEFT JOIN clients_info ci ON ci.DEB_CODE = ar.DEBCODE
                    LEFT JOIN drivers d ON d.DRIVERNO = ae.DRIVERNO
                    LEFT JOIN sites s ON s.CODE = ar.SITENO
                    WHERE ar.AIDATE >= @DateFrom AND ar.AIDATE <= @DateTo
                ";

                // User values go in as bound parameters; the only literal placed in the SQL text
                // is the sub code 999999.
                var parameters = new DynamicParameters();
                parameters.Add("DateFrom", dFrom);
                parameters.Add("DateTo", dTo);

                var sb = new StringBuilder(sql);

                // A site number of zero or less counts as no site filter, matching the "ALL SITES"
                // text chosen later.
                if (siteNo.HasValue && siteNo.Value > 0)
                {
                    sb.Append(" AND ar.SITENO = @SiteNo");
                    parameters.Add("SiteNo", siteNo.Value);
                }

                // Only fleetType 0 and 1 restrict by fleet, and 2 only when a specific sub is
                // named; any other value adds no fleet condition. Because these conditions test
                // the LEFT-joined ac table in WHERE, rows with no company link are dropped
                // whenever one of them applies.
                if (fleetType == 0) // Own Fleet
                {
                    sb.Append(" AND ac.SUBCODE = '999999'");
                }
                else if (fleetType == 1) // Subs Fleet
                {
                    // A blank or "ALL" sub code means every sub except 999999, and the IS NOT NULL
                    // test excludes entries with no company link.
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        sb.Append(" AND ac.SUBCODE = @SubCode");
                        parameters.Add("SubCode", subCode);
                    }
                    else
                    {
                        sb.Append(" AND (ac.SUBCODE IS NOT NULL AND ac.SUBCODE <> '999999')");
                    }
                }
                else if (fleetType == 2 && !string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                {
                    // If ALL Fleet but explicitly filtered on a specific sub
                    sb.Append(" AND ac.SUBCODE = @SubCode");
                    parameters.Add("SubCode", subCode);
                }

                // Only the filter that matches groupType is used, so for example a clientCode sent
                // with groupType 2 is ignored.
                if (groupType == 1 && !string.IsNullOrWhiteSpace(clientCode) && clientCode != "ALL")
                {
                    sb.Append(" AND ar.DEBCODE = @ClientCode");
                    parameters.Add("ClientCode", clientCode);
                }
                else if (groupType == 2 && !string.IsNullOrWhiteSpace(truckReg) && truckReg != "ALL")
                {
                    sb.Append(" AND av.TRUCKREG = @TruckReg");
                    parameters.Add("TruckReg", truckReg);
                }
                else if (groupType == 3 && !string.IsNullOrWhiteSpace(driverNo) && driverNo != "ALL")
                {
                    sb.Append(" AND ae.DRIVERNO = @DriverNo");
                    parameters.Add("DriverNo", driverNo);
                }

                // Every ordering starts with the three type flags and NCRNO and then adds the
                // group column. That order decides which of several duplicate rows is kept first
                // below, and it is the order of Details in the response.
                switch (groupType)
                {
                    case 0: sb.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.NCRNO, ac.SUBCODE"); break;
                    case 1: sb.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.NCRNO, ar.DEBCODE"); break;
                    case 2: sb.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.NCRNO, av.TRUCKREG"); break;
                    case 3: sb.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.NCRNO, ae.DRIVERNO"); break;
                    default: sb.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.NCRNO"); break;
                }

                // Rows are dynamic, so the later r.X reads rely on the SQL aliases; renaming an
                // alias fails only at run time.
                var rawData = await connection.QueryAsync<dynamic>(sb.ToString(), parameters);
                var records = rawData.ToList();

                var detailItems = new List<AiTypesReportItemDto>();
                var detailKeySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var r in records)
                {
                    int autoNo = Convert.ToInt32(r.AutoNo);
                    string ncrNo = r.NcrNo?.ToString() ?? "";
                    // A null flag counts as "N", and the checks below compare against exactly "Y",
                    // so any other value such as lowercase "y" also falls to the default type.
                    string ncrIncident = r.NcrIncident?.ToString() ?? "N";
                    string ncrAccident = r.NcrAccident?.ToString() ?? "N";
                    string ncrNcr = r.NcrNcr?.ToString() ?? "N";

                    // Type 2 is the fallback, so all-N rows and combinations the chain does not
                    // list, such as Y,Y,N, are reported as NON-CONFORMANCE. For example, incident
                    // Y, accident N, ncr Y gives type 3 "INCIDENT / NCR".
                    int aiType = 2;
                    string aiTypeName = "NON-CONFORMANCE";

                    if (ncrIncident == "Y" && ncrAccident == "N" && ncrNcr == "N")
                    {
                        aiType = 0; aiTypeName = "INCIDENT";
                    }
                    else if (ncrIncident == "N" && ncrAccident == "Y" && ncrNcr == "N")
                    {
                        aiType = 1; aiTypeName = "ACCIDENT";
                    }
                    else if (ncrIncident == "N" && ncrAccident == "N" && ncrNcr == "Y")
                    {
                        aiType = 2; aiTypeName = "NON-CONFORMANCE";
                    }
                    else if (ncrIncident == "Y" && ncrAccident == "N" && ncrNcr == "Y")
                    {
                        aiType = 3; aiTypeName = "INCIDENT / NCR";
                    }
                    else if (ncrIncident == "N" && ncrAccident == "Y" && ncrNcr == "Y")
                    {
                        aiType = 4; aiTypeName = "ACCIDENT / NCR";
                    }

                    string detailSubCode = r.SubCode?.ToString() ?? "";
                    string debCode = r.DebCode?.ToString() ?? "";
                    string regNo = r.RegNo?.ToString() ?? "";
                    string driverCode = r.DriverCode?.ToString() ?? "";

                    // For groupTypes 0 to 3 the key includes the group column, so one entry yields
                    // one detail row per distinct value of that column. Entry 120 of type 1 linked
                    // to vehicles A and B gives keys "120_1_A" and "120_1_B" under groupType 2,
                    // but only "120_1" under the default grouping.
                    string detailKey;
                    switch (groupType)
                    {
                        case 0: detailKey = $"{autoNo}_{aiType}_{detailSubCode}"; break;
                        case 1: detailKey = $"{autoNo}_{aiType}_{debCode}"; break;
                        case 2: detailKey = $"{autoNo}_{aiType}_{regNo}"; break;
                        case 3: detailKey = $"{autoNo}_{aiType}_{driverCode}"; break;
                        default: detailKey = $"{autoNo}_{aiType}"; break;
                    }

                    // Add returns false for a key already seen, so the first row in ORDER BY order
                    // supplies the names, date and site for that detail. The case-insensitive
                    // comparer merges keys that differ only in letter case.
                    if (detailKeySet.Add(detailKey))
                    {
                        // ClosedOff is already IFNULL'd to "N" in SQL, and this initializer maps
                        // anything other than exactly "Y" to "N", so the counts below only need to
                        // test "Y".
                        detailItems.Add(new AiTypesReportItemDto
                        {
                            AutoNo = autoNo,
                            AiType = aiType,
                            AiTypeName = aiTypeName,
                            NcrNo = ncrNo,
                            AiDate = (DateTime?)r.AiDate,
                            Title = r.Title?.ToString(),
                            DebCode = debCode,
                            DebName = r.DebName?.ToString(),
                            SubCode = detailSubCode,
                            SubName = r.SubName?.ToString(),
                            RegNo = regNo,
                            DriverCode = driverCode,
                            DriverName = r.DriverName?.ToString(),
                            ClosedOff = (r.ClosedOff?.ToString() == "Y") ? "Y" : "N",
                            SiteName = r.SiteName?.ToString()
                        });
                    }
                }

                // Summaries are keyed by type and group key, so one group holding both incidents
                // and accidents yields one summary row per type.
                var summaryDict = new Dictionary<string, AiTypesSummaryGroupDto>(StringComparer.OrdinalIgnoreCase);

                foreach (var d in detailItems)
                {
                    string groupKey = "";
                    string groupName = "";

                    switch (groupType)
                    {
                        case 0:
                            // Detail sub codes were set to "" rather than null, so entries with no
                            // company link share the empty group key; the name falls back from
                            // SubName to "OWN FLEET" for 999999 and otherwise to the raw code.
                            groupKey = d.SubCode ?? "NONE";
                            groupName = !string.IsNullOrWhiteSpace(d.SubName) ? d.SubName : (groupKey == "999999" ? "OWN FLEET" : groupKey);
                            break;
                        case 1:
                            groupKey = d.DebCode ?? "NONE";
                            groupName = !string.IsNullOrWhiteSpace(d.DebName) ? d.DebName : groupKey;
                            break;
                        case 2:
                            groupKey = d.RegNo ?? "NONE";
                            // Missing registrations share the empty key and show as "Unassigned
                            // Vehicle".
                            groupName = !string.IsNullOrWhiteSpace(d.RegNo) ? d.RegNo : "Unassigned Vehicle";
                            break;
                        case 3:
                            groupKey = d.DriverCode ?? "NONE";
                            // The name falls back from the driver's full name to "Driver #" plus
                            // the code, then to "Unassigned Driver" when there is no code.
                            groupName = !string.IsNullOrWhiteSpace(d.DriverName) ? d.DriverName : (!string.IsNullOrWhiteSpace(d.DriverCode) ? $"Driver #{d.DriverCode}" : "Unassigned Driver");
                            break;
                        default:
                            // In the default grouping the key is the type number, so each summary
                            // row is a whole type, named by its type name.
                            groupKey = d.AiType.ToString();
                            groupName = d.AiTypeName;
                            break;
                    }

                    // Combining type and key keeps summaries of different types apart, for example
                    // "1_A" and "2_A" for the same group A.
                    string summaryKey = $"{d.AiType}_{groupKey}";
                    if (!summaryDict.TryGetValue(summaryKey, out var summaryGrp))
                    {
                        summaryGrp = new AiTypesSummaryGroupDto
                        {
                            AiType = d.AiType,
                            AiTypeName = d.AiTypeName,
                            GroupKey = groupKey,
                            GroupName = groupName,
                            AiCount = 0,
                            CoCount = 0,
                            OpenCount = 0,
                            ResolutionRatePct = 0
                        };
                        summaryDict[summaryKey] = summaryGrp;
                    }
                    // Counts are over de-duplicated detail rows, so an entry linked to two
                    // vehicles counts once in each vehicle's group.
                    summaryGrp.AiCount++;
                    if (d.ClosedOff == "Y") summaryGrp.CoCount++;
                }

                // Rows are sorted by group name with the default string comparer and then by type
                // number; the open count and rate are filled in afterwards because they depend on
                // the finished counts.
                var summaryList = summaryDict.Values.OrderBy(s => s.GroupName).ThenBy(s => s.AiType).ToList();
                foreach (var s in summaryList)
                {
                    s.OpenCount = s.AiCount - s.CoCount;
                    // For example, 7 items with 3 closed gives 4 open and 3/7*100 = 42.857,
                    // rounded to 42.9. Decimal Math.Round rounds midpoints to even, so 1 closed of
                    // 16 gives 6.25, which becomes 6.2. The AiCount guard avoids dividing by zero.
                    s.ResolutionRatePct = s.AiCount > 0 ? Math.Round((decimal)s.CoCount / s.AiCount * 100, 1) : 0;
                }

                // Totals are taken over the detail rows, so when grouping by company, client,
                // vehicle or driver an entry with several linked values is counted once for each.
                // Every detail has a type from 0 to 4, so the five type totals add up to
                // totalRecords.
                int totalRecords = detailItems.Count;
                int totalClosed = detailItems.Count(x => x.ClosedOff == "Y");
                int totalOpen = totalRecords - totalClosed;
                int totalIncidents = detailItems.Count(x => x.AiType == 0);
                int totalAccidents = detailItems.Count(x => x.AiType == 1);
                int totalNcrs = detailItems.Count(x => x.AiType == 2);
                int totalIncidentNcrs = detailItems.Count(x => x.AiType == 3);
                int totalAccidentNcrs = detailItems.Count(x => x.AiType == 4);
                // The overall rate uses the same rounding as the group rates and is 0 when no rows
                // matched.
                decimal resolutionPct = totalRecords > 0 ? Math.Round((decimal)totalClosed / totalRecords * 100, 1) : 0;

                // Reads the first companyinfo row for the report header; LIMIT 1 has no ORDER BY,
                // and the value may be null when the table is empty.
                var company = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1");

                // The sub code is appended whenever a specific one is given, whatever the
                // fleetType, even when the query did not filter on it.
                string fleetText = fleetType == 0 ? "OWN FLEET" : (fleetType == 1 ? "SUBS FLEET" : "ALL FLEET");
                if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                {
                    fleetText += $" ({subCode})";
                }

                // Any groupType outside 0 to 3 is labelled as the overall report, matching the
                // default branches used for keys and ordering.
                string groupText = groupType switch
                {
                    0 => "GROUP BY COMPANY",
                    1 => "GROUP BY CLIENT",
                    2 => "GROUP BY VEHICLE",
                    3 => "GROUP BY DRIVER",
                    _ => "OVERALL (BY TYPE)"
                };

                string siteText = "ALL SITES";
                // The name lookup runs only when the site filter was applied; if no description is
                // found, the text stays "ALL SITES" although the rows are still filtered by site.
                if (siteNo.HasValue && siteNo.Value > 0)
                {
                    var sNameQuery = await connection.QueryFirstOrDefaultAsync<string>(
                        "SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo",
                        new { SiteNo = siteNo.Value });
                    if (!string.IsNullOrWhiteSpace(sNameQuery))
                    {
                        siteText = sNameQuery;
                    }
                }

                // In the dd/MM/yyyy format, "/" is the culture's date separator, so the separator
                // shown follows the server's culture.
                return Ok(new AiTypesReportResponseDto
                {
                    DateRangeText = $"{dFrom:dd/MM/yyyy} to {dTo:dd/MM/yyyy}",
                    SiteText = siteText,
                    FleetText = fleetText,
                    GroupText = groupText,
                    Company = company,
                    Details = detailItems,
                    Summaries = summaryList,
                    Totals = new AiTypesReportTotalsDto
                    {
                        TotalRecords = totalRecords,
                        TotalClosed = totalClosed,
                        TotalOpen = totalOpen,
                        TotalIncidents = totalIncidents,
                        TotalAccidents = totalAccidents,
                        TotalNcrs = totalNcrs,
                        TotalIncidentNcrs = totalIncidentNcrs,
                        TotalAccidentNcrs = totalAccidentNcrs,
                        ResolutionRatePct = resolutionPct
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure, including a failed connection or query, returns 500 with the
                // exception's message in details instead of throwing.
                return StatusCode(500, new { message = "Error loading AI Types report", details = ex.Message });
            }
        }
    }
}
