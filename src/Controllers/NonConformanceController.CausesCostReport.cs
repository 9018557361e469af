/*
 * Builds the causes-and-cost report for non-conformance, incident and accident records in a date
 * range. One joined query fetches the rows, with site, fleet and dimension filters appended as
 * parameters. Each row becomes a typed detail item tagged with a record-and-cost-line key. The
 * items are then folded into per-cause, per-group summaries and grand totals that count each
 * record and each cost line once. Company details and a site description are read with the same
 * connection, and the lot is returned as one response object.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// Query values are strings, so dates are parsed here. groupBy picks the summary dimension:
        /// 0 company, 1 client, 2 vehicle, 3 driver, and any other value groups by cause alone.
        /// </summary>
        [HttpGet("causes-cost-report")]
        public async Task<IActionResult> GetCausesCostReport(
            [FromQuery] string dateFrom,
            [FromQuery] string dateTo,
            [FromQuery] int fleetType = 2,
            [FromQuery] int groupBy = 4,
            [FromQuery] int? siteCode = null,
            [FromQuery] string subCode = null,
            [FromQuery] string filterKey = null)
        {
            // A parse or database failure anywhere below, such as a malformed date string, is
            // turned into a 500 response by the catch at the end.
            try
            {
                // Every query in this method, including the company and site lookups, runs on this
                // one connection, which is disposed when the block exits.
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // With no start date, the range starts at midnight on 1 January of the current
                    // year.
                    DateTime dFrom = string.IsNullOrWhiteSpace(dateFrom) ? new DateTime(DateTime.Now.Year, 1, 1) : DateTime.Parse(dateFrom);
                    // A given end date is widened to the last tick of that day, so "2024-03-31"
                    // covers records up to 23:59:59.9999999 that day. With no end date, the range
                    // ends now.
                    DateTime dTo = string.IsNullOrWhiteSpace(dateTo) ? DateTime.Now : DateTime.Parse(dateTo).Date.AddDays(1).AddTicks(-1);

                    // The query left-joins companies, vehicles, employees and costs. A record with
                    // several of any of these returns one row per combination. Each cost line then
                    // appears once for every matching vehicle and employee row. Later sums count
                    // each cost line once, keyed on its record and cost line id.
                    var sql = new StringBuilder(@"
                    SELECT 
                        ar.AUTONO AS AutoNo,
                        ar.NCRNO AS NcrNo,
                        ar.AIDATE AS AiDate,
                        ar.NCRINCIDENT AS NcrIncident,
                        ar.NCRACCIDENT AS NcrAccident,
                        ar.NCRNCR AS NcrNcr,
                        ar.AICAUSETYPE AS CauseCode,
                        IFNULL(arc.`NAME`, 'UNSPECIFIED CAUSE') AS CauseName,
                        ar.DEBCODE AS DebCode,
                        ci.DEB_NAME AS DebName,
                        ac.SUBCODE AS SubCode,
                        si.CRNAME AS SubName,
                        av.TRUCKREG AS RegNo,
                        IFNULL(c.EMPNO, ae.DRIVERNO) AS DriverCode,
                        IFNULL(d.FULLNAMES, ae_d.FULLNAMES) AS DriverName,
                        IFNULL(ar.CLOSEDOFF, 'N') AS ClosedOff,
                        IFNULL(c.AMOUNTEXCL, 0) AS Cost,
                        c.DESCRIPTION AS CostDesc,
                        ct.DESCRIPTION AS CostType,
                        s.DESCRIPTION AS SiteName,
                        c.QUOTENO AS QuoteNo,
                        c.ORDERNO AS OrderNo,
                        c.INVOICENO AS InvoiceNo,
                        c.AUTOINC AS CostId
                    FROM airegister ar
                    LEFT OUTER JOIN aicompanies ac ON ac.AINO = ar.AUTONO
                    LEFT OUTER JOIN subgeneralinfo si ON si.CRNUMBER = ac.SUBCODE
                    LEFT OUTER JOIN aivehicles av ON av.AINO = ar.AUTONO
                    LEFT OUTER JOIN aiemployees ae ON ae.AINO = ar.AUTONO
                    LEFT OUTER JOIN drivers ae_d ON ae_d.DRIVERNO = ae.DRIVERNO
                    LEFT OUTER JOIN aitypes arc ON arc.`NO` = ar.AICAUSETYPE
                    LEFT OUTER JOIN clients_info ci ON ci.DEB_CODE = ar.DEBCODE
                    LEFT OUTER JOIN aicosts c ON c.AINO = ar.AUTONO
                    LEFT OUTER JOIN drivers d ON d.DRIVERNO = c.EMPNO
                    LEFT OUTER JOIN aicosttypes ct ON ct.AUTONO = c.COSTTYPE
                    LEFT OUTER JOIN sites s ON s.CODE = ar.SITENO
                    WHERE ar.AIDATE >= @DateFrom AND ar.AIDATE <= @DateTo");

                    // Every value that comes from the request is bound through these parameters,
                    // never spliced into the SQL text.
                    var p = new DynamicParameters();
                    p.Add("DateFrom", dFrom);
                    p.Add("DateTo", dTo);

                    // Site filter
                    if (siteCode.HasValue && siteCode.Value > 0)
                    {
                        // Only a positive site code filters. Null, zero or negative means all
                        // sites.
                        sql.Append(" AND ar.SITENO = @SiteCode");
                        p.Add("SiteCode", siteCode.Value);
                    }

                    // Fleet filter
                    if (fleetType == 0) // Own Fleet
                    {
                        // The code treats SUBCODE '999999' as the own fleet. The filter works on
                        // joined rows, so a record's rows for other companies are dropped, while
                        // records with no company row still pass.
                        sql.Append(" AND (ac.SUBCODE = '999999' OR ac.SUBCODE IS NULL)");
                    }
                    else if (fleetType == 1) // Subs Fleet
                    {
                        // An empty subCode or the literal "ALL" means every subcontractor, not one
                        // of them.
                        if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                        {
                            sql.Append(" AND ac.SUBCODE = @SubCode");
                            p.Add("SubCode", subCode);
                        }
                        else
                        {
                            // Rows with no company fail this condition, so they drop out of the
                            // subs-fleet view.
                            sql.Append(" AND ac.SUBCODE <> '999999' AND ac.SUBCODE IS NOT NULL");
                        }
                    }
                    else if (fleetType == 2 && !string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        // For fleetType 2 the subcontractor filter is optional. Any fleetType
                        // other than 0, 1 or 2 adds no fleet condition at all.
                        sql.Append(" AND ac.SUBCODE = @SubCode");
                        p.Add("SubCode", subCode);
                    }

                    // Filter Key (dimension filter)
                    if (groupBy == 1 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                    {
                        // filterKey is read only for groupBy 1 to 3, and its meaning follows
                        // groupBy: client code, vehicle registration or driver number.
                        sql.Append(" AND ar.DEBCODE = @DebCode");
                        p.Add("DebCode", filterKey);
                    }
                    else if (groupBy == 2 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                    {
                        // This is a row-level filter, so a record with several vehicles keeps only
                        // the rows for the matching vehicle.
                        sql.Append(" AND av.TRUCKREG = @RegNo");
                        p.Add("RegNo", filterKey);
                    }
                    else if (groupBy == 3 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                    {
                        // A driver matches through either the cost line's employee or the record's
                        // employee. One parameter name is bound to both placeholders.
                        sql.Append(" AND (c.EMPNO = @DriverNo OR ae.DRIVERNO = @DriverNo)");
                        p.Add("DriverNo", filterKey);
                    }

                    // Sorting
                    switch (groupBy)
                    {
                        // Each order starts with cause and NCR number, so the Details list comes
                        // back grouped by cause. The third key follows the chosen dimension.
                        case 0: sql.Append(" ORDER BY ar.AICAUSETYPE, ar.NCRNO, ac.SUBCODE"); break;
                        case 1: sql.Append(" ORDER BY ar.AICAUSETYPE, ar.NCRNO, ar.DEBCODE"); break;
                        case 2: sql.Append(" ORDER BY ar.AICAUSETYPE, ar.NCRNO, av.TRUCKREG"); break;
                        case 3: sql.Append(" ORDER BY ar.AICAUSETYPE, ar.NCRNO, IFNULL(c.EMPNO, ae.DRIVERNO)"); break;
                        default: sql.Append(" ORDER BY ar.AICAUSETYPE, ar.NCRNO"); break;
                    }

                    // The rows are materialised once because the loop below reads them and their
                    // values are kept for later passes.
                    var rawDataList = (await connection.QueryAsync<dynamic>(sql.ToString(), p)).ToList();

                    // Map results directly into typed objects
                    var detailItems = new List<AiCausesCostReportItemDto>();
                    // Maps each detail item to "AutoNo|CostId". A record with no cost line gets
                    // CostId null and the key "123|", so it counts as a single zero-cost line.
                    var costKeyOf = new Dictionary<AiCausesCostReportItemDto, string>();
                    foreach (var x in rawDataList)
                    {
                        // AutoNo comes from the register table, which is never outer-joined, so it
                        // is expected on every row.
                        int autoNo = Convert.ToInt32(x.AutoNo);
                        string ncrNo = x.NcrNo?.ToString() ?? "";
                        string incident = x.NcrIncident?.ToString() ?? "N";
                        string accident = x.NcrAccident?.ToString() ?? "N";
                        string ncr = x.NcrNcr?.ToString() ?? "N";

                        // The three Y/N flags decide the type. Any mix not listed below, such as
                        // all N, all Y, or incident and accident both Y, keeps this default of 2.
                        int aiType = 2; // Default: NCR
                        string aiTypeName = "NON-CONFORMANCE";

                        if (incident == "Y" && accident == "N" && ncr == "N") { aiType = 0; aiTypeName = "INCIDENT"; }
                        else if (incident == "N" && accident == "Y" && ncr == "N") { aiType = 1; aiTypeName = "ACCIDENT"; }
                        else if (incident == "N" && accident == "N" && ncr == "Y") { aiType = 2; aiTypeName = "NON-CONFORMANCE"; }
                        else if (incident == "Y" && accident == "N" && ncr == "Y") { aiType = 3; aiTypeName = "INCIDENT / NCR"; }
                        else if (incident == "N" && accident == "Y" && ncr == "Y") { aiType = 4; aiTypeName = "ACCIDENT / NCR"; }

                        // A null cause code stays null here. The summaries below fold it into 0.
                        int? causeCode = x.CauseCode != null ? Convert.ToInt32(x.CauseCode) : null;
                        string causeName = x.CauseName?.ToString() ?? "UNSPECIFIED CAUSE";

                        decimal cost = 0;
                        // TryParse leaves cost at 0 if the database value's text does not parse as
                        // a decimal.
                        if (x.Cost != null) decimal.TryParse(x.Cost.ToString(), out cost);

                        var detailItem = new AiCausesCostReportItemDto
                        {
                            AutoNo = autoNo,
                            CauseCode = causeCode,
                            CauseName = causeName,
                            NcrNo = ncrNo,
                            AiDate = x.AiDate != null ? Convert.ToDateTime(x.AiDate) : null,
                            AiType = aiType,
                            AiTypeName = aiTypeName,
                            DebCode = x.DebCode?.ToString(),
                            DebName = x.DebName?.ToString(),
                            SubCode = x.SubCode?.ToString(),
                            SubName = x.SubName?.ToString(),
                            RegNo = x.RegNo?.ToString(),
                            DriverCode = x.DriverCode?.ToString(),
                            DriverName = x.DriverName?.ToString(),
                            ClosedOff = x.ClosedOff?.ToString() ?? "N",
                            Cost = cost,
                            CostDesc = x.CostDesc?.ToString(),
                            CostType = x.CostType?.ToString(),
                            SiteName = x.SiteName?.ToString() ?? "MAIN",
                            QuoteNo = x.QuoteNo?.ToString(),
                            OrderNo = x.OrderNo?.ToString(),
                            InvoiceNo = x.InvoiceNo?.ToString()
                        };
                        // One detail item is added per joined row, so Details can hold the same
                        // record several times, once for each vehicle, employee or cost
                        // combination.
                        detailItems.Add(detailItem);
                        // The key ties the row to its cost line, so later sums can skip repeat
                        // rows for a line they have already counted.
                        costKeyOf[detailItem] = $"{autoNo}|{x.CostId}";
                    }

                    // 2. Build Summary Groupings in C#
                    var summaryDict = new Dictionary<string, AiCausesCostSummaryGroupDto>(StringComparer.OrdinalIgnoreCase);
                    // Holds the NCR numbers already counted in each group, so a record repeated
                    // across joined rows adds to AiCount only once.
                    var distinctNcrsDict = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                    // Holds the cost keys already added to each group's Cost.
                    var countedCostsDict = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

                    foreach (var item in detailItems)
                    {
                        // A missing cause code becomes 0 here, so it shares a group with a real
                        // cause code 0 if one exists.
                        int cCode = item.CauseCode ?? 0;
                        string cName = !string.IsNullOrWhiteSpace(item.CauseName) ? item.CauseName : "UNSPECIFIED CAUSE";

                        string gKey = "";
                        string gName = "";

                        switch (groupBy)
                        {
                            case 0: // Company
                                // A row with no company is grouped under '999999' and named "OWN
                                // FLEET" unless a company name is present.
                                gKey = !string.IsNullOrWhiteSpace(item.SubCode) ? item.SubCode : "999999";
                                gName = !string.IsNullOrWhiteSpace(item.SubName) ? item.SubName : (gKey == "999999" ? "OWN FLEET" : gKey);
                                break;
                            case 1: // Client
                                gKey = !string.IsNullOrWhiteSpace(item.DebCode) ? item.DebCode : "UNASSIGNED";
                                gName = !string.IsNullOrWhiteSpace(item.DebName) ? item.DebName : gKey;
                                break;
                            case 2: // Vehicle
                                gKey = !string.IsNullOrWhiteSpace(item.RegNo) ? item.RegNo : "UNASSIGNED";
                                gName = !string.IsNullOrWhiteSpace(item.RegNo) ? item.RegNo : "Unassigned Vehicle";
                                break;
                            case 3: // Driver
                                gKey = !string.IsNullOrWhiteSpace(item.DriverCode) ? item.DriverCode : "UNASSIGNED";
                                // The name falls back from the driver's full name, to "Driver #"
                                // plus the code, to "Unassigned Driver".
                                gName = !string.IsNullOrWhiteSpace(item.DriverName) ? item.DriverName : (!string.IsNullOrWhiteSpace(item.DriverCode) ? $"Driver #{item.DriverCode}" : "Unassigned Driver");
                                break;
                            default: // Overall
                                // In the overall view the group key repeats the cause code, so
                                // combinedKey looks like "5_5".
                                gKey = cCode.ToString();
                                gName = cName;
                                break;
                        }

                        // Groups are keyed by cause and dimension together, so one driver under
                        // two causes yields two summary rows. Keys compare case-insensitively.
                        string combinedKey = $"{cCode}_{gKey}";

                        if (!summaryDict.TryGetValue(combinedKey, out var summaryItem))
                        {
                            // The dimension codes on the summary come from the first detail item
                            // that opened the group.
                            summaryItem = new AiCausesCostSummaryGroupDto
                            {
                                CauseCode = cCode,
                                CauseName = cName,
                                GroupKey = gKey,
                                GroupName = gName,
                                SubCode = item.SubCode,
                                DebCode = item.DebCode,
                                TruckReg = item.RegNo,
                                DriverNo = item.DriverCode,
                                AiCount = 0,
                                CoCount = 0,
                                OpenCount = 0,
                                Cost = 0,
                                AvgCostPerAi = 0,
                                ResolutionRatePct = 0
                            };
                            // The group and its two tracking sets are created together, so the
                            // lookups further down always find an entry.
                            summaryDict[combinedKey] = summaryItem;
                            distinctNcrsDict[combinedKey] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            countedCostsDict[combinedKey] = new HashSet<string>();
                        }

                        // Records with a blank NCR number are never counted in AiCount, though
                        // their cost still goes into the group's Cost.
                        if (!string.IsNullOrWhiteSpace(item.NcrNo))
                        {
                            var ncrSetItem = distinctNcrsDict[combinedKey];
                            if (ncrSetItem.Add(item.NcrNo))
                            {
                                summaryItem.AiCount++;
                                // Closed status is checked only when the NCR is first seen in the
                                // group.
                                if (item.ClosedOff == "Y") summaryItem.CoCount++;
                            }
                        }

                        // Cost is added once per cost line in the group, so repeats of a line on
                        // other joined rows add nothing.
                        if (countedCostsDict[combinedKey].Add(costKeyOf[item])) summaryItem.Cost += item.Cost;
                    }

                    // Sort the summaries in memory & compute aggregate summary fields
                    var summaryList = summaryDict.Values
                        .OrderBy(s => s.CauseName)
                        .ThenBy(s => s.GroupName)
                        .ToList();

                    // Counts and cost are final by now, so the derived fields are worked out once
                    // per summary.
                    foreach (var item in summaryList)
                    {
                        // OpenCount is whatever part of AiCount is not closed. Zero AiCount gives
                        // zero open.
                        item.OpenCount = item.AiCount - item.CoCount;
                        // Example: Cost 250 over AiCount 3 gives an average of 83.33, and CoCount
                        // 2 of 3 gives a resolution rate of 66.7. Groups with AiCount 0 report 0
                        // for both.
                        item.AvgCostPerAi = item.AiCount > 0 ? Math.Round(item.Cost / item.AiCount, 2) : 0;
                        item.ResolutionRatePct = item.AiCount > 0 ? Math.Round((decimal)item.CoCount / item.AiCount * 100, 1) : 0;
                    }

                    // 3. Calculate Grand Totals
                    var distinctNcrDetails = detailItems.GroupBy(x => string.IsNullOrWhiteSpace(x.NcrNo) ? (x.AutoNo, "") : (0, x.NcrNo)).Select(g => g.First()).ToList();

                    // This count includes records with a blank NCR number, which the per-group
                    // AiCount leaves out.
                    int totalRecords = distinctNcrDetails.Count;
                    int totalClosed = distinctNcrDetails.Count(x => x.ClosedOff == "Y");
                    int totalOpen = totalRecords - totalClosed;
                    // The total is summed over one row per cost line, not one row per record. Each
                    // aicosts line under a record adds its amount once. The per-record totals
                    // above count each record once, so AvgCostPerRecord is total cost divided by
                    // distinct records. For example, two cost lines of 100 and 50 on one record
                    // give TotalRecords 1, TotalCost 150 and an average of 150.
                    var costLineRows = detailItems.GroupBy(x => costKeyOf[x]).Select(g => g.First()).ToList();
                    // Summing costLineRows rather than detailItems keeps a cost line repeated over
                    // several joined rows from being counted twice.
                    decimal totalCost = costLineRows.Sum(x => x.Cost);
                    // The rate is a percentage to one decimal, and 0 when no records match.
                    decimal resolutionPct = totalRecords > 0 ? Math.Round((decimal)totalClosed / totalRecords * 100, 1) : 0;
                    decimal avgCostPerRecord = totalRecords > 0 ? Math.Round(totalCost / totalRecords, 2) : 0;

                    // Cost lines are totalled per cause name. With no rows, FirstOrDefault returns
                    // null, which gives "-" and 0 below. On a tie, the cause met first in the
                    // sorted rows wins.
                    var topCost = costLineRows.GroupBy(x => x.CauseName)
                                             .Select(g => new { CauseName = g.Key, TotalCost = g.Sum(x => x.Cost) })
                                             .OrderByDescending(x => x.TotalCost)
                                             .FirstOrDefault();

                    string topCostCauseName = topCost?.CauseName ?? "-";
                    decimal topCostCauseAmount = topCost?.TotalCost ?? 0;
                    // Causes are counted by code, with a missing code counted as 0.
                    int totalDistinctCauses = detailItems.Select(x => x.CauseCode ?? 0).Distinct().Count();

                    // Company info
                    var sqlCompany = @"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1";
                    // The untyped row is passed through as-is and is null if companyinfo is empty.
                    var company = await connection.QueryFirstOrDefaultAsync(sqlCompany);

                    // Filter text descriptions
                    string fleetText = fleetType == 0 ? "OWN FLEET" : (fleetType == 1 ? "SUBS FLEET" : "ALL FLEET");
                    // The subcontractor code is added to the label whenever one is given, even for
                    // fleetType 0, where the query does not filter on it.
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

                    // The description is looked up only when a site filter applied. A missing or
                    // blank description leaves "ALL SITES".
                    string siteText = "ALL SITES";
                    if (siteCode.HasValue && siteCode.Value > 0)
                    {
                        var sqlSiteDesc = "SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo";
                        var resolvedSiteDesc = await connection.QueryFirstOrDefaultAsync<string>(sqlSiteDesc, new { SiteNo = siteCode.Value });
                        if (!string.IsNullOrWhiteSpace(resolvedSiteDesc))
                        {
                            siteText = resolvedSiteDesc;
                        }
                    }

                    // Construct the contract response
                    var responseDto = new AiCausesCostReportResponseDto
                    {
                        DateRangeText = $"{dFrom:dd/MM/yyyy} to {dTo:dd/MM/yyyy}",
                        SiteText = siteText,
                        FleetText = fleetText,
                        GroupText = groupText,
                        Company = company,
                        Details = detailItems,
                        Summaries = summaryList,
                        Totals = new AiCausesCostReportTotalsDto
                        {
                            TotalRecords = totalRecords,
                            TotalCost = totalCost,
                            TotalClosed = totalClosed,
                            TotalOpen = totalOpen,
                            TotalCauses = totalDistinctCauses,
                            AvgCostPerRecord = avgCostPerRecord,
                            ResolutionRatePct = resolutionPct,
                            TopCostCauseName = topCostCauseName,
                            TopCostCauseAmount = topCostCauseAmount
                        }
                    };

                    // Details holds one item per joined row. Summaries and Totals have already
                    // removed the repeats.
                    return Ok(responseDto);
                }
            }
            catch (Exception ex)
            {
                // Any exception's message is returned to the caller inside the 500 response body.
                return StatusCode(500, new { message = "Error loading Causes Cost report", error = ex.Message });
            }
        }
    }
}
