/*
 * Serves an HTTP GET endpoint that builds a cost-per-type report over the non-conformance
 * register. It composes one SQL query that joins register entries to their companies, vehicles,
 * employees, clients, cost lines, cost types and sites, narrowed by date, site, fleet and grouping
 * filters. The flat joined rows are collapsed into detail items, each tagged with a type derived
 * from three Y/N flags. Those items are then folded into per-type, per-group summary buckets, with
 * distinct NCR counts and cost sums, and into report-wide totals. A company header query and an
 * optional site-name lookup complete the response, and any exception becomes a 500 carrying its
 * message.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;
using System.Text;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// fleetType 0 keeps company code '999999' (labelled OWN FLEET) and 1 keeps other codes
        /// (SUBS FLEET); any other value adds no fleet rule unless it is 2 with a specific subCode.
        /// groupBy 0 to 3 groups by company, client, vehicle or driver, and any other value groups
        /// by type alone.
        /// </summary>
        [HttpGet("types-cost-report")]
        public async Task<IActionResult> GetTypesCostReport(
            [FromQuery] string dateFrom,
            [FromQuery] string dateTo,
            [FromQuery] int fleetType = 2,
            [FromQuery] int groupBy = 4,
            [FromQuery] int? siteCode = null,
            [FromQuery] string? subCode = null,
            [FromQuery] string? filterKey = null)
        {
            // The try wraps connection creation as well, so connection, parse and query failures
            // all end in the 500 response below instead of propagating.
            try
            {
                // The report query, the company header query and the site lookup all run on this
                // one connection, which is disposed when the block ends.
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // DateTime.Parse uses the current culture, and an unparsable string throws;
                    // the catch turns that into a 500. A blank dateFrom falls back to 1 January of
                    // the current year.
                    DateTime dFrom = !string.IsNullOrWhiteSpace(dateFrom) ? DateTime.Parse(dateFrom) : new DateTime(DateTime.Now.Year, 1, 1);
                    // A given dateTo is moved to the last tick of that day so the inclusive <=
                    // test covers the whole day; day D becomes D 23:59:59.9999999. A blank dateTo
                    // uses the current time, not the end of today.
                    DateTime dTo = !string.IsNullOrWhiteSpace(dateTo) ? DateTime.Parse(dateTo).Date.AddDays(1).AddTicks(-1) : DateTime.Now;

                    // Every join is LEFT OUTER, so an entry with no company, vehicle, employee or
                    // cost row still appears. Each one-to-many join multiplies rows, though: 2
                    // companies and 3 cost lines yield 6 rows, which the key check below
                    // collapses. IFNULL prefers the cost line's vehicle and driver over the
                    // entry's own.
                    var sql = new StringBuilder(@"
                    SELECT 
                        ar.AUTONO AS AutoNo,
                        c.AUTOINC AS CostId,
                        ar.NCRNO AS NcrNo,
                        ar.AIDATE AS AiDate,
                        ar.NCRINCIDENT AS NcrIncident,
                        ar.NCRACCIDENT AS NcrAccident,
                        ar.NCRNCR AS NcrNcr,
                        ar.AITYPE AS BaseAiType,
                        ar.TITLE AS Title,
                        ar.DEBCODE AS DebCode,
                        ci.DEB_NAME AS DebName,
                        ac.SUBCODE AS SubCode,
                        si.CRNAME AS SubName,
                        IFNULL(c.REGNO, av.TRUCKREG) AS RegNo,
                        IFNULL(c.EMPNO, ae.DRIVERNO) AS DriverCode,
                        IFNULL(d.FULLNAMES, d2.FULLNAMES) AS DriverName,
                        ar.CLOSEDOFF AS ClosedOff,
                        s.DESCRIPTION AS SiteName,
                        ct.DESCRIPTION AS CostType,
                        c.DESCRIPTION AS CostDesc,
                        IFNULL(c.AMOUNTEXCL, 0) AS Cost,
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
                    LEFT OUTER JOIN drivers d2 ON d2.DRIVERNO = ae.DRIVERNO
                    LEFT OUTER JOIN aicosttypes ct ON ct.AUTONO = c.COSTTYPE
                    LEFT OUTER JOIN sites s ON s.CODE = ar.SITENO
                    WHERE ar.AIDATE >= @DateFrom AND ar.AIDATE <= @DateTo");

                    // User values are bound only as Dapper parameters; the text appended to the
                    // SQL below is always a fixed fragment.
                    var parameters = new DynamicParameters();
                    parameters.Add("DateFrom", dFrom);
                    parameters.Add("DateTo", dTo);

                    // A null, zero or negative siteCode means all sites.
                    if (siteCode.HasValue && siteCode.Value > 0)
                    {
                        sql.Append(" AND ar.SITENO = @SiteCode");
                        parameters.Add("SiteCode", siteCode.Value);
                    }

                    if (fleetType == 0)
                    {
                        // A row passes when its company link is '999999', or when it has no
                        // company link and its cost line is '999999' or has no code.
                        sql.Append(" AND (ac.SUBCODE = '999999' OR (ac.SUBCODE IS NULL AND (c.SUBCODE = '999999' OR c.SUBCODE IS NULL)))");
                    }
                    else if (fleetType == 1)
                    {
                        // A blank subCode or "ALL" means any code other than '999999'. A row
                        // passes if either the company link or the cost line carries such a code.
                        if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                        {
                            sql.Append(" AND (ac.SUBCODE = @SubCode OR c.SUBCODE = @SubCode)");
                            parameters.Add("SubCode", subCode);
                        }
                        else
                        {
                            sql.Append(" AND ((ac.SUBCODE <> '999999' AND ac.SUBCODE IS NOT NULL) OR (c.SUBCODE <> '999999' AND c.SUBCODE IS NOT NULL))");
                        }
                    }
                    else if (fleetType == 2 && !string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        // For fleetType 2 only a specific subCode narrows the rows; fleetType
                        // values other than 0, 1 and 2 add no fleet condition.
                        sql.Append(" AND (ac.SUBCODE = @SubCode OR c.SUBCODE = @SubCode)");
                        parameters.Add("SubCode", subCode);
                    }

                    // filterKey is applied only for groupBy 1 to 3 and is ignored otherwise. The
                    // vehicle and driver filters match either the cost line's value or the entry's
                    // own.
                    if (groupBy == 1 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                    {
                        sql.Append(" AND ar.DEBCODE = @DebCode");
                        parameters.Add("DebCode", filterKey);
                    }
                    else if (groupBy == 2 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                    {
                        sql.Append(" AND (c.REGNO = @RegNo OR av.TRUCKREG = @RegNo)");
                        parameters.Add("RegNo", filterKey);
                    }
                    else if (groupBy == 3 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                    {
                        sql.Append(" AND (c.EMPNO = @DriverNo OR ae.DRIVERNO = @DriverNo)");
                        parameters.Add("DriverNo", filterKey);
                    }

                    // Summaries are re-sorted later, so this order mainly decides the order of
                    // Details and which joined row is seen first, and therefore kept, by the key
                    // check.
                    switch (groupBy)
                    {
                        case 0: sql.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.NCRNO, ac.SUBCODE"); break;
                        case 1: sql.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.NCRNO, ar.DEBCODE"); break;
                        case 2: sql.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.NCRNO, IFNULL(c.REGNO, av.TRUCKREG)"); break;
                        case 3: sql.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.NCRNO, IFNULL(c.EMPNO, ae.DRIVERNO)"); break;
                        default: sql.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.NCRNO"); break;
                    }

                    // Rows come back as dynamic objects whose property names are the AS aliases
                    // read below.
                    var rawRows = await connection.QueryAsync<dynamic>(sql.ToString(), parameters);
                    var rawDataList = rawRows.ToList();

                    // 1. DETAIL JOURNAL
                    var detailItems = new List<AiTypesCostReportItemDto>();
                    // Case-insensitive, so keys that differ only in letter case count as one.
                    var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var row in rawDataList)
                    {
                        int autoNoVal = Convert.ToInt32(row.AutoNo);
                        int? costIdVal = row.CostId != null ? Convert.ToInt32(row.CostId) : null;
                        string ncrNoVal = row.NcrNo != null ? row.NcrNo.ToString() : "";
                        // A missing flag is treated as "N" before classification.
                        string ncrIncidentVal = row.NcrIncident != null ? row.NcrIncident.ToString() : "N";
                        string ncrAccidentVal = row.NcrAccident != null ? row.NcrAccident.ToString() : "N";
                        string ncrNcrVal = row.NcrNcr != null ? row.NcrNcr.ToString() : "N";

                        // The flags are compared exactly and case-sensitively with "Y" and "N".
                        // Any combination not listed below, such as all N, all Y, or incident with
                        // accident, keeps type 2 NON-CONFORMANCE.
                        int emittedType = 2;
                        string emittedTypeName = "NON-CONFORMANCE";

                        if (ncrIncidentVal == "Y" && ncrAccidentVal == "N" && ncrNcrVal == "N")
                        {
                            emittedType = 0;
                            emittedTypeName = "INCIDENT";
                        }
                        else if (ncrIncidentVal == "N" && ncrAccidentVal == "Y" && ncrNcrVal == "N")
                        {
                            emittedType = 1;
                            emittedTypeName = "ACCIDENT";
                        }
                        else if (ncrIncidentVal == "N" && ncrAccidentVal == "N" && ncrNcrVal == "Y")
                        {
                            emittedType = 2;
                            emittedTypeName = "NON-CONFORMANCE";
                        }
                        else if (ncrIncidentVal == "Y" && ncrAccidentVal == "N" && ncrNcrVal == "Y")
                        {
                            emittedType = 3;
                            emittedTypeName = "INCIDENT / NCR";
                        }
                        else if (ncrIncidentVal == "N" && ncrAccidentVal == "Y" && ncrNcrVal == "Y")
                        {
                            emittedType = 4;
                            emittedTypeName = "ACCIDENT / NCR";
                        }

                        // Nulls become empty strings so the keys and group checks below never see
                        // null.
                        string subCodeVal = row.SubCode != null ? row.SubCode.ToString() : "";
                        string debCodeVal = row.DebCode != null ? row.DebCode.ToString() : "";
                        string truckRegVal = row.RegNo != null ? row.RegNo.ToString() : "";
                        string driverNoVal = row.DriverCode != null ? row.DriverCode.ToString() : "";

                        // A cost line is kept once per value of the current grouping column (once
                        // per incident in the overall view), however many other combinations the
                        // joins produce; rows with no cost line share a 0 cost id and keep the
                        // current groupBy and every grouping column in the key, so one incident
                        // without costs yields one detail row per combination.
                        string groupVal = groupBy == 0 ? subCodeVal : groupBy == 1 ? debCodeVal : groupBy == 2 ? truckRegVal : groupBy == 3 ? driverNoVal : "";
                        string dedupeKeyVal = costIdVal != null ? $"{autoNoVal}_{costIdVal.Value}_{groupVal}" : $"{autoNoVal}_0_{groupBy}_{subCodeVal}_{debCodeVal}_{truckRegVal}_{driverNoVal}";

                        // HashSet.Add returns false for a key already present, so only the first
                        // row per key, in query order, becomes a detail item.
                        if (seenKeys.Add(dedupeKeyVal))
                        {
                            // Fallbacks: ClosedOff "N", SiteName "MAIN", CostType "General", and
                            // CostDesc falls back to Title and then to empty. Cost is 0 for rows
                            // without a cost line because the SQL applies IFNULL.
                            detailItems.Add(new AiTypesCostReportItemDto
                            {
                                AutoNo = autoNoVal,
                                CostId = costIdVal,
                                AiType = emittedType,
                                AiTypeName = emittedTypeName,
                                NcrNo = ncrNoVal,
                                AiDate = row.AiDate != null ? (DateTime?)Convert.ToDateTime(row.AiDate) : null,
                                Title = row.Title != null ? row.Title.ToString() : null,
                                DebCode = debCodeVal,
                                DebName = row.DebName != null ? row.DebName.ToString() : null,
                                SubCode = subCodeVal,
                                SubName = row.SubName != null ? row.SubName.ToString() : null,
                                RegNo = truckRegVal,
                                DriverCode = driverNoVal,
                                DriverName = row.DriverName != null ? row.DriverName.ToString() : null,
                                ClosedOff = row.ClosedOff != null ? row.ClosedOff.ToString() : "N",
                                SiteName = row.SiteName != null ? row.SiteName.ToString() : "MAIN",
                                CostType = row.CostType != null ? row.CostType.ToString() : "General",
                                CostDesc = row.CostDesc != null ? row.CostDesc.ToString() : (row.Title != null ? row.Title.ToString() : ""),
                                Cost = Convert.ToDecimal(row.Cost ?? 0),
                                QuoteNo = row.QuoteNo != null ? row.QuoteNo.ToString() : null,
                                OrderNo = row.OrderNo != null ? row.OrderNo.ToString() : null,
                                InvoiceNo = row.InvoiceNo != null ? row.InvoiceNo.ToString() : null
                            });
                        }
                    }

                    // 2. SUMMARY BUCKETS GROUPING (Distinct Non-conformance count & Cost Sum Logic)
                    var summaryDict = new Dictionary<string, AiTypesCostSummaryGroupDto>(StringComparer.OrdinalIgnoreCase);
                    // Holds one set of NCR numbers per bucket, so AiCount counts each NCR once
                    // even when it contributes several cost lines.
                    var uniqueNcrTrackers = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

                    foreach (var d in detailItems)
                    {
                        string grpKey = "";
                        string grpName = "";

                        switch (groupBy)
                        {
                            case 0:
                                // A blank company code is bucketed as '999999' and, when it has no
                                // name, is shown as OWN FLEET.
                                grpKey = !string.IsNullOrWhiteSpace(d.SubCode) ? d.SubCode : "999999";
                                grpName = !string.IsNullOrWhiteSpace(d.SubName) ? d.SubName : (grpKey == "999999" ? "OWN FLEET" : grpKey);
                                break;
                            case 1:
                                grpKey = !string.IsNullOrWhiteSpace(d.DebCode) ? d.DebCode : "UNASSIGNED";
                                grpName = !string.IsNullOrWhiteSpace(d.DebName) ? d.DebName : grpKey;
                                break;
                            case 2:
                                grpKey = !string.IsNullOrWhiteSpace(d.RegNo) ? d.RegNo : "UNASSIGNED";
                                grpName = !string.IsNullOrWhiteSpace(d.RegNo) ? d.RegNo : "Unassigned Vehicle";
                                break;
                            case 3:
                                grpKey = !string.IsNullOrWhiteSpace(d.DriverCode) ? d.DriverCode : "UNASSIGNED";
                                // Falls back from the driver name to "Driver #" plus the code, and
                                // then to "Unassigned Driver" when there is no code either.
                                grpName = !string.IsNullOrWhiteSpace(d.DriverName) ? d.DriverName : (!string.IsNullOrWhiteSpace(d.DriverCode) ? "Driver #" + d.DriverCode : "Unassigned Driver");
                                break;
                            default:
                                // In the overall view the group key is the type itself, so there
                                // is one bucket per type.
                                grpKey = d.AiType.ToString();
                                grpName = d.AiTypeName;
                                break;
                        }

                        // The type is part of the bucket key, so one vehicle with both incidents
                        // and accidents yields two buckets, for example "0_X" and "1_X".
                        string groupMapKey = $"{d.AiType}_{grpKey}";
                        if (!summaryDict.TryGetValue(groupMapKey, out var group))
                        {
                            // SubCode, DebCode, TruckReg and DriverNo are copied from whichever
                            // detail item reaches the bucket first.
                            group = new AiTypesCostSummaryGroupDto
                            {
                                AiType = d.AiType,
                                AiTypeName = d.AiTypeName,
                                GroupKey = grpKey,
                                GroupName = grpName,
                                SubCode = d.SubCode,
                                DebCode = d.DebCode,
                                TruckReg = d.RegNo,
                                DriverNo = d.DriverCode,
                                AiCount = 0, // Initialize distinct non-conformance count
                                CoCount = 0,
                                OpenCount = 0,
                                Cost = 0m,
                                AvgCostPerAi = 0m,
                                ResolutionRatePct = 0m
                            };
                            summaryDict[groupMapKey] = group;
                            uniqueNcrTrackers[groupMapKey] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        }

                        // Register unique incident file into the distinct NCR volume count
                        if (!string.IsNullOrWhiteSpace(d.NcrNo) && uniqueNcrTrackers[groupMapKey].Add(d.NcrNo))
                        {
                            group.AiCount += 1;
                            if (d.ClosedOff == "Y")
                            {
                                group.CoCount += 1;
                            }
                        }

                        // Sum all cost lines of the group
                        group.Cost += d.Cost;
                    }

                    // Ordered by display name and then by type, so buckets of the same group sit
                    // together.
                    var summaryList = summaryDict.Values.OrderBy(s => s.GroupName).ThenBy(s => s.AiType).ToList();

                    // Calculate overall table analytics rates for presentation UI (Cost per Inc., CO Rate %)
                    foreach (var s in summaryList)
                    {
                        // Runs after all items are added. For example, AiCount 4, CoCount 3 and
                        // Cost 1000 give OpenCount 1, AvgCostPerAi 250.00 and ResolutionRatePct
                        // 75.0. Math.Round uses banker's rounding by default.
                        s.OpenCount = s.AiCount - s.CoCount;
                        s.AvgCostPerAi = s.AiCount > 0 ? Math.Round(s.Cost / s.AiCount, 2) : 0m;
                        s.ResolutionRatePct = s.AiCount > 0 ? Math.Round(s.CoCount / (decimal)s.AiCount * 100m, 1) : 0m;
                    }

                    // Distinct unique file report lists for UI Grid (prevents duplicates)
                    var displayList = detailItems.GroupBy(x => string.IsNullOrWhiteSpace(x.NcrNo) ? (x.AutoNo, "") : (0, x.NcrNo)).Select(g => g.First()).ToList();

                    // Precise Sum definitions running exactly on sums across filtered records
                    int totalRecords = displayList.Count;
                    // Closed status is read from the one kept item per record, again matching
                    // exactly "Y".
                    int totalClosed = displayList.Count(x => x.ClosedOff == "Y");
                    int totalOpen = totalRecords - totalClosed;
                    // Costs are summed over one detail row per cost line, not displayList, so an
                    // incident with three cost lines contributes all three amounts but counts as
                    // one record; for example 3 lines of 100 give TotalCost 300 and
                    // AvgCostPerRecord 300.00.
                    var costLines = detailItems.GroupBy(x => (x.AutoNo, x.CostId)).Select(g => g.First()).ToList();
                    // Each (AutoNo, CostId) pair is summed once; rows without a cost line share a
                    // null CostId and add 0.
                    decimal totalCost = costLines.Sum(x => x.Cost);

                    // Per-type counts come from displayList while per-type costs come from
                    // costLines, so each pair is computed over a different set of rows.
                    int totalIncidents = displayList.Count(x => x.AiType == 0);
                    decimal totalIncidentCost = costLines.Where(x => x.AiType == 0).Sum(x => x.Cost);

                    int totalAccidents = displayList.Count(x => x.AiType == 1);
                    decimal totalAccidentCost = costLines.Where(x => x.AiType == 1).Sum(x => x.Cost);

                    int totalNcrs = displayList.Count(x => x.AiType == 2);
                    decimal totalNcrCost = costLines.Where(x => x.AiType == 2).Sum(x => x.Cost);

                    int totalIncidentNcrs = displayList.Count(x => x.AiType == 3);
                    decimal totalIncidentNcrCost = costLines.Where(x => x.AiType == 3).Sum(x => x.Cost);

                    int totalAccidentNcrs = displayList.Count(x => x.AiType == 4);
                    decimal totalAccidentNcrCost = costLines.Where(x => x.AiType == 4).Sum(x => x.Cost);

                    // For example, 8 records with 6 closed give 75.0. Both rates fall back to 0
                    // when there are no records, avoiding division by zero.
                    decimal resolutionPct = totalRecords > 0 ? Math.Round(totalClosed / (decimal)totalRecords * 100m, 1) : 0m;
                    decimal avgCostPerRecord = totalRecords > 0 ? Math.Round(totalCost / totalRecords, 2) : 0m;

                    // Query main Company Info block for the print layout header
                    var company = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1");

                    // The subCode is appended whenever a specific one is given, whatever fleetType
                    // is.
                    string fleetText = fleetType == 0 ? "OWN FLEET" : (fleetType == 1 ? "SUBS FLEET" : "ALL FLEET");
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        fleetText += " (" + subCode + ")";
                    }

                    // The labels mirror the groupBy cases used for filtering, ordering and
                    // bucketing above.
                    string groupText = groupBy == 0 ? "GROUP BY COMPANY" :
                                      (groupBy == 1 ? "GROUP BY CLIENT" :
                                      (groupBy == 2 ? "GROUP BY VEHICLE" :
                                      (groupBy == 3 ? "GROUP BY DRIVER" :
                                      "OVERALL (BY TYPE)")));

                    string siteText = "ALL SITES";
                    // Uses the same rule as the SQL site filter. If the lookup returns nothing or
                    // a blank name, the label stays "ALL SITES".
                    if (siteCode.HasValue && siteCode.Value > 0)
                    {
                        var siteNameDb = await connection.QueryFirstOrDefaultAsync<string>(
                            "SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo",
                            new { SiteNo = siteCode.Value });
                        if (!string.IsNullOrWhiteSpace(siteNameDb))
                        {
                            siteText = siteNameDb;
                        }
                    }

                    // dTo is formatted by date only, so the end-of-day adjustment still shows the
                    // requested day. Company is the dynamic header row, or null when the table is
                    // empty.
                    var response = new AiTypesCostReportResponseDto
                    {
                        DateRangeText = $"{dFrom:dd/MM/yyyy} to {dTo:dd/MM/yyyy}",
                        SiteText = siteText,
                        FleetText = fleetText,
                        GroupText = groupText,
                        Company = company,
                        Details = detailItems,
                        Summaries = summaryList,
                        Totals = new AiTypesCostReportTotalsDto
                        {
                            TotalRecords = totalRecords,
                            TotalCost = totalCost,
                            TotalClosed = totalClosed,
                            TotalOpen = totalOpen,
                            TotalIncidents = totalIncidents,
                            TotalIncidentCost = totalIncidentCost,
                            TotalAccidents = totalAccidents,
                            TotalAccidentCost = totalAccidentCost,
                            TotalNcrs = totalNcrs,
                            TotalNcrCost = totalNcrCost,
                            TotalIncidentNcrs = totalIncidentNcrs,
                            TotalIncidentNcrCost = totalIncidentNcrCost,
                            TotalAccidentNcrs = totalAccidentNcrs,
                            TotalAccidentNcrCost = totalAccidentNcrCost,
                            ResolutionRatePct = resolutionPct,
                            AvgCostPerRecord = avgCostPerRecord
                        }
                    };

                    // Returns 200 with the response; an empty result still yields zero totals and
                    // empty lists.
                    return Ok(response);
                }
            }
            catch (Exception ex)
            {
                // The exception message is passed back to the caller in the error field alongside
                // a fixed description.
                return StatusCode(500, new { message = "Error loading Cost Per Type report", error = ex.Message });
            }
        }
    }
}
