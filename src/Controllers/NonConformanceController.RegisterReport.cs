/*
 * Builds the A/I register report behind a GET endpoint. One SQL query joins the register to
 * company, vehicle, employee, cause, client, site and description tables, and it is assembled step
 * by step from the query-string filters, with values passed as Dapper parameters. Each returned
 * row becomes an AiRegisterReportItemDto carrying a severity label, an incident-type
 * classification, and a group key and title chosen by the dimension argument. The items are then
 * grouped, and group and overall totals are counted over distinct AutoNo values, because the
 * one-to-many joins can return several rows for one register entry. Header text, the first
 * company-info row and a site name are added, and everything is returned in one Ok result, or a
 * 500 on failure.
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
        /// <summary>Pull full A/I register (NCR) data for report generation.</summary>
        [HttpGet("register-report")]
        public async Task<IActionResult> GetRegisterReport(
            [FromQuery] int reportType = 2,
            [FromQuery] int dimension = 0,
            [FromQuery] string? dateFrom = null,
            [FromQuery] string? dateTo = null,
            [FromQuery] string? subCode = null,
            [FromQuery] string? selectedCodes = null,
            [FromQuery] int? siteCode = null,
            [FromQuery] string? search = null)
        {
            // Any exception from creating the connection, from either query or from row conversion
            // falls through to the catch, which answers 500 instead of sending a partial report.
            try
            {
                // The connection is disposed when the try block ends, so it stays open for the
                // register query, the company query and the optional site lookup that follow.
                using var connection = _dbConnectionFactory.CreateConnection();

                // The base query keeps only rows with a non-empty NCRNO. Every later filter is
                // appended with AND and the ORDER BY comes last, so filters must stay ahead of the
                // ordering. Each join on AINO can match several rows: two vehicles and two
                // employees give four rows for one AUTONO. The two cost subqueries sum aicosts per
                // entry, giving 0 when there are no cost rows, and repeat the same totals on each
                // duplicate row.
                var getListSql = @"
                    SELECT 
                        a.AUTONO AS AutoNo,
                        a.NCRNO AS NcrNo,
                        a.AIDATE AS AiDate,
                        a.AITIME AS AiTime,
                        a.TITLE AS Title,
                        a.PLACE AS Place,
                        a.NCRINCIDENT AS NcrIncident,
                        a.NCRACCIDENT AS NcrAccident,
                        a.NCRNCR AS NcrNcr,
                        IFNULL(a.CLOSEDOFF, 'N') AS ClosedOff,
                        a.CODATE AS ClosedOffDate,
                        IFNULL(a.AITYPE, 0) AS AiType,
                        a.AICAUSETYPE AS CauseCode,
                        IFNULL(arc.NAME, 'UNSPECIFIED CAUSE') AS CauseName,
                        a.DEBCODE AS DebCode,
                        IFNULL(ci.DEB_NAME, a.DEBCODE) AS DebName,
                        ac.SUBCODE AS SubCode,
                        IFNULL(si.CRNAME, 'OWN FLEET') AS SubName,
                        av.TRUCKREG AS RegNo,
                        t.FLEETNO AS FleetNo,
                        ae.DRIVERNO AS DriverCode,
                        d.FULLNAMES AS DriverName,
                        s.CODE AS SiteNo,
                        s.DESCRIPTION AS SiteName,
                        (SELECT IFNULL(SUM(AMOUNTEXCL), 0) FROM aicosts WHERE AINO = a.AUTONO) AS TotalCostExcl,
                        (SELECT IFNULL(SUM(AMOUNTINCL), 0) FROM aicosts WHERE AINO = a.AUTONO) AS TotalCostIncl,
                        anc.DESCRIPTION AS NonComBlob,
                        aca.DESCRIPTION AS CorrectiveBlob
                    FROM airegister a
                    LEFT OUTER JOIN aicompanies ac ON ac.AINO = a.AUTONO
                    LEFT OUTER JOIN subgeneralinfo si ON si.CRNUMBER = ac.SUBCODE
                    LEFT OUTER JOIN aivehicles av ON av.AINO = a.AUTONO
                    LEFT OUTER JOIN truckinfo t ON t.REGISTRATIONO = av.TRUCKREG
                    LEFT OUTER JOIN aiemployees ae ON ae.AINO = a.AUTONO
                    LEFT OUTER JOIN drivers d ON d.DRIVERNO = ae.DRIVERNO
                    LEFT OUTER JOIN aitypes arc ON arc.`NO` = a.AICAUSETYPE
                    LEFT OUTER JOIN clients_info ci ON ci.DEB_CODE = a.DEBCODE
                    LEFT OUTER JOIN sites s ON s.CODE = a.SITENO
                    LEFT OUTER JOIN ainoncom anc ON anc.AINO = a.AUTONO
                    LEFT OUTER JOIN aicorrect aca ON aca.AINO = a.AUTONO
                    WHERE a.NCRNO <> ''";

                // Every caller-supplied value goes through these named parameters, and only fixed
                // SQL fragments are concatenated into the text.
                var parameters = new DynamicParameters();

                // Report Type (Open vs Closed)
                if (reportType == 0)
                {
                    // reportType 0 means open, and a null CLOSEDOFF counts as 'N', matching the
                    // IFNULL in the select list. Value 1 means closed only. The default 2, or any
                    // other value, adds no status filter.
                    getListSql += " AND IFNULL(a.CLOSEDOFF, 'N') = 'N'";
                }
                else if (reportType == 1)
                {
                    getListSql += " AND a.CLOSEDOFF = 'Y'";
                }

                // Date Range Filter
                if (!string.IsNullOrWhiteSpace(dateFrom) && DateTime.TryParse(dateFrom, out var dateFromDt))
                {
                    getListSql += " AND a.AIDATE >= @DateFrom";
                    // A date that is blank or fails DateTime.TryParse (which reads it with the
                    // current culture) silently drops that bound instead of failing the request.
                    // The lower bound is the start of the given day because the time part is cut
                    // off.
                    parameters.Add("DateFrom", dateFromDt.Date);
                }

                if (!string.IsNullOrWhiteSpace(dateTo) && DateTime.TryParse(dateTo, out var dateToDt))
                {
                    getListSql += " AND a.AIDATE <= @DateTo";
                    // The upper bound is moved to the last tick of the given day, so entries
                    // stamped any time on that day still match: a dateTo day becomes
                    // 23:59:59.9999999 on that same day.
                    parameters.Add("DateTo", dateToDt.Date.AddDays(1).AddTicks(-1));
                }

                // Site Filter
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    // A null, zero or negative siteCode means all sites, both here and in the site
                    // text built later.
                    getListSql += " AND a.SITENO = @SiteCode";
                    parameters.Add("SiteCode", siteCode.Value);
                }

                // Sub-Contractor Filter
                if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                {
                    // The sub-contractor filter applies only to the vehicle and employee
                    // dimensions (2 and 3). For other dimensions subCode is ignored, as is the
                    // exact value "ALL".
                    if (dimension == 2 || dimension == 3)
                    {
                        // A row matches when the code sits on any of the company, vehicle or
                        // employee link rows joined to it.
                        getListSql += " AND (ac.SUBCODE = @SubCode OR av.SUBCODE = @SubCode OR ae.SUBCODE = @SubCode)";
                        parameters.Add("SubCode", subCode);
                    }
                }

                // Multi-Select Filter
                var selectedList = !string.IsNullOrWhiteSpace(selectedCodes) 
                    ? selectedCodes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() 
                    : new List<string>();

                // An empty or blank list switches the multi-select filter off, and so does any
                // entry equal to "ALL" in any letter case. For example, "12,all" applies no
                // filter, while "12, 15" becomes ["12","15"] after trimming.
                bool hasMultiFilters = selectedList.Count > 0 && !selectedList.Any(c => c.Equals("ALL", StringComparison.OrdinalIgnoreCase));
                if (hasMultiFilters)
                {
                    switch (dimension)
                    {
                        case 0:
                            // Codes that are not integers become -1 and are dropped by the v >= 0
                            // test. If none remain, no AITYPE condition is added and every type is
                            // returned.
                            var aiTypes = selectedList.Select(c => int.TryParse(c, out var v) ? v : -1).Where(v => v >= 0).ToList();
                            if (aiTypes.Count > 0)
                            {
                                // Dapper expands a list parameter into a parenthesised list of
                                // separate parameters, which is why no brackets are written around
                                // @AiTypes.
                                getListSql += " AND a.AITYPE IN @AiTypes";
                                parameters.Add("AiTypes", aiTypes);
                            }
                            break;
                        case 1:
                            // Same parse-and-drop rule as the type codes, applied to cause codes;
                            // all-invalid input leaves causes unfiltered.
                            var aiCauses = selectedList.Select(c => int.TryParse(c, out var v) ? v : -1).Where(v => v >= 0).ToList();
                            if (aiCauses.Count > 0)
                            {
                                getListSql += " AND a.AICAUSETYPE IN @AiCauses";
                                parameters.Add("AiCauses", aiCauses);
                            }
                            break;
                        case 2:
                            // Vehicle and driver codes are matched as plain strings without
                            // parsing, and hasMultiFilters already guarantees the list is not
                            // empty.
                            getListSql += " AND av.TRUCKREG IN @TruckRegs";
                            parameters.Add("TruckRegs", selectedList);
                            break;
                        case 3:
                            getListSql += " AND ae.DRIVERNO IN @DriverNos";
                            parameters.Add("DriverNos", selectedList);
                            break;
                    }
                }

                // Global search filter
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The term is tried against seven columns from the register and its joins. A
                    // joined column that is null simply fails its own LIKE, so the row can still
                    // match through another column.
                    getListSql += @" AND (
                        a.NCRNO LIKE @Search OR 
                        a.TITLE LIKE @Search OR 
                        a.PLACE LIKE @Search OR 
                        av.TRUCKREG LIKE @Search OR 
                        d.FULLNAMES LIKE @Search OR 
                        si.CRNAME LIKE @Search OR 
                        arc.NAME LIKE @Search)";
                    // The term is trimmed and wrapped in % on both sides, so "abc" matches any
                    // value containing abc.
                    parameters.Add("Search", "%" + search.Trim() + "%");
                }

                // The ordering places rows of one group together, sorted by date and NCR number
                // within it. An unknown dimension falls back to the type ordering, as the header
                // text does. Dimension 3 sorts by driver name, while grouping later keys on driver
                // code.
                switch (dimension)
                {
                    case 0:
                        getListSql += " ORDER BY a.AITYPE, a.AIDATE, a.NCRNO";
                        break;
                    case 1:
                        getListSql += " ORDER BY a.AICAUSETYPE, a.AIDATE, a.NCRNO";
                        break;
                    case 2:
                        getListSql += " ORDER BY av.TRUCKREG, a.AIDATE, a.NCRNO";
                        break;
                    case 3:
                        getListSql += " ORDER BY d.FULLNAMES, a.AIDATE, a.NCRNO";
                        break;
                    default:
                        getListSql += " ORDER BY a.AITYPE, a.AIDATE, a.NCRNO";
                        break;
                }

                // Rows come back as dynamic and each column is read by its alias below, so the
                // aliases in the select list must match these property names.
                var rawRows = await connection.QueryAsync<dynamic>(getListSql, parameters);

                var items = new List<AiRegisterReportItemDto>();
                foreach (var row in rawRows)
                {
                    // Severity Classification Logic
                    int aiType = row.AiType == null ? 0 : Convert.ToInt32(row.AiType);
                    string classification;
                    // Severity labels are fixed for types 0 to 3, and any other value keeps its
                    // number with a generic label: aiType 7 gives "7 - A/I". The SQL IFNULL
                    // already turns a null type into 0.
                    switch (aiType)
                    {
                        case 0: classification = "0 - MINOR A/I"; break;
                        case 1: classification = "1 - MAJOR A/I"; break;
                        case 2: classification = "2 - FATALITY A/I"; break;
                        case 3: classification = "3 - MULTI FATALITY A/I"; break;
                        default: classification = $"{aiType} - A/I"; break;
                    }

                    // The flags are tested in a fixed order, so an entry with both incident and
                    // accident set to 'Y' is classed INCIDENT. With no flag set it stays "NCR",
                    // which none of the three type totals at the end count.
                    string incidentType = "NCR";
                    if (row.NcrIncident == "Y") incidentType = "INCIDENT";
                    else if (row.NcrAccident == "Y") incidentType = "ACCIDENT";
                    else if (row.NcrNcr == "Y") incidentType = "NON-CONFORMANCE";

                    // Dimension-specific group key resolution
                    string groupKey = "";
                    string groupTitle = "";

                    // The group key and title follow the report dimension. For a dimension outside
                    // 0 to 3 both stay empty, so all items fall into one group with an empty
                    // title.
                    switch (dimension)
                    {
                        case 0: // Nature of A/I
                            groupKey = aiType.ToString();
                            groupTitle = classification;
                            break;
                        case 1: // A/I Cause
                            // A missing cause becomes code 0, so a null cause with no matching
                            // aitypes row gives the title "0 - UNSPECIFIED CAUSE".
                            int causeCode = row.CauseCode == null ? 0 : Convert.ToInt32(row.CauseCode);
                            string causeName = (string)row.CauseName ?? "UNSPECIFIED CAUSE";
                            groupKey = causeCode.ToString();
                            groupTitle = $"{causeCode} - {causeName}";
                            break;
                        case 2: // Registration Number
                            string truckReg = (string)row.RegNo ?? "UNSPECIFIED VEHICLE";
                            string fleetNo = (string)row.FleetNo ?? "";
                            groupKey = truckReg;
                            // The fleet number is added only when present: registration ABC123
                            // with fleet 17 gives "VEHICLE: ABC123 (Fleet: 17)". Rows without a
                            // vehicle share the key "UNSPECIFIED VEHICLE".
                            groupTitle = string.IsNullOrWhiteSpace(fleetNo) ? $"VEHICLE: {truckReg}" : $"VEHICLE: {truckReg} (Fleet: {fleetNo})";
                            break;
                        case 3: // Driver Employee Number
                            string driverCode = (string)row.DriverCode ?? "UNASSIGNED";
                            string driverName = (string)row.DriverName ?? "UNASSIGNED DRIVER";
                            // Rows without a driver link all share the key "UNASSIGNED" and the
                            // title "EMPLOYEE: UNASSIGNED DRIVER (UNASSIGNED)".
                            groupKey = driverCode;
                            groupTitle = $"EMPLOYEE: {driverName} ({driverCode})";
                            break;
                    }

                    // One item is made per SQL row, so join duplicates stay in Items. The casts
                    // from dynamic keep null where a column is null, and most ?? fallbacks repeat
                    // the SQL IFNULL defaults.
                    items.Add(new AiRegisterReportItemDto
                    {
                        AutoNo = Convert.ToInt32(row.AutoNo),
                        NcrNo = row.NcrNo == null ? "" : row.NcrNo.ToString(),
                        AiDate = row.AiDate == null ? null : Convert.ToDateTime(row.AiDate),
                        AiTime = row.AiTime == null ? null : row.AiTime.ToString(),
                        Title = (string)row.Title,
                        Place = (string)row.Place,
                        NcrIncident = (string)row.NcrIncident,
                        NcrAccident = (string)row.NcrAccident,
                        NcrNcr = (string)row.NcrNcr,
                        ClosedOff = (string)row.ClosedOff ?? "N",
                        ClosedOffDate = row.ClosedOffDate == null ? null : Convert.ToDateTime(row.ClosedOffDate),
                        AiType = aiType,
                        AiTypeName = classification,
                        CauseCode = row.CauseCode == null ? null : Convert.ToInt32(row.CauseCode),
                        CauseName = (string)row.CauseName ?? "UNSPECIFIED CAUSE",
                        DebCode = (string)row.DebCode,
                        DebName = (string)row.DebName ?? "",
                        SubCode = (string)row.SubCode,
                        SubName = (string)row.SubName ?? "OWN FLEET",
                        RegNo = (string)row.RegNo,
                        FleetNo = (string)row.FleetNo,
                        DriverCode = (string)row.DriverCode,
                        DriverName = (string)row.DriverName ?? "",
                        SiteNo = row.SiteNo == null ? null : Convert.ToInt32(row.SiteNo),
                        SiteName = (string)row.SiteName,
                        TotalCostExcl = row.TotalCostExcl == null ? 0 : Convert.ToDecimal(row.TotalCostExcl),
                        TotalCostIncl = row.TotalCostIncl == null ? 0 : Convert.ToDecimal(row.TotalCostIncl),
                        GroupKey = groupKey,
                        GroupTitle = groupTitle,
                        NonConformanceSummary = ReadBlobString(row.NonComBlob),
                        CorrectiveActionSummary = ReadBlobString(row.CorrectiveBlob),
                        Classification = incidentType
                    });
                }

                // Company info
                var company = await connection.QueryFirstOrDefaultAsync(@"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1");

                // The header labels follow the same values as the status filter: 0 open, 1 closed,
                // anything else both.
                string reportTypeInfo;
                switch (reportType)
                {
                    case 0: reportTypeInfo = "Report Type : OPEN - "; break;
                    case 1: reportTypeInfo = "Report Type : CLOSED - "; break;
                    default: reportTypeInfo = "Report Type : BOTH - "; break;
                }

                // The dates are parsed again the same way as for the filters, so a value the
                // filter ignored shows as "-" here. Output uses day/month/year order.
                string fromDateStr = !string.IsNullOrWhiteSpace(dateFrom) && DateTime.TryParse(dateFrom, out var df) ? df.ToString("dd/MM/yyyy") : "-";
                string toDateStr = !string.IsNullOrWhiteSpace(dateTo) && DateTime.TryParse(dateTo, out var dt) ? dt.ToString("dd/MM/yyyy") : "-";
                string dateRangeInfo = $"From Date : {fromDateStr} To Date : {toDateStr} - ";

                string selectionInfo;
                switch (dimension)
                {
                    case 0: selectionInfo = "Report Selection : A/I TYPE"; break;
                    case 1: selectionInfo = "Report Selection : A/I CAUSE"; break;
                    case 2: selectionInfo = "Report Selection : VEHICLES"; break;
                    case 3: selectionInfo = "Report Selection : EMPLOYEE"; break;
                    default: selectionInfo = "Report Selection : A/I TYPE"; break;
                }

                // With reportType 0, no dates and dimension 2, this gives "Report Type : OPEN -
                // From Date : - To Date : - Report Selection : VEHICLES".
                string fullHeaderInfo = reportTypeInfo + dateRangeInfo + selectionInfo;

                string siteText = "ALL SITES";
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    // The site name is looked up separately rather than taken from the rows, so it
                    // is filled even when no register rows match. If no site row or only a blank
                    // description comes back, the text stays "ALL SITES".
                    var site = await connection.QueryFirstOrDefaultAsync<string>(
                        "SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo",
                        new { SiteNo = siteCode.Value });
                    if (!string.IsNullOrWhiteSpace(site))
                    {
                        siteText = site;
                    }
                }

                // Grouping
                var groups = items
                    .GroupBy(i => new { i.GroupKey, i.GroupTitle })
                    .Select(g => new AiRegisterReportGroupSummaryDto
                    {
                        GroupKey = g.Key.GroupKey ?? "",
                        GroupTitle = g.Key.GroupTitle ?? "UNSPECIFIED",
                        TotalCount = g.DistinctBy(x => x.AutoNo).Count(),
                        OpenCount = g.DistinctBy(x => x.AutoNo).Count(x => x.ClosedOff != "Y"),
                        ClosedCount = g.DistinctBy(x => x.AutoNo).Count(x => x.ClosedOff == "Y"),
                        TotalCostExcl = g.DistinctBy(x => x.AutoNo).Sum(x => x.TotalCostExcl),
                        TotalCostIncl = g.DistinctBy(x => x.AutoNo).Sum(x => x.TotalCostIncl),
                        Items = g.ToList()
                    })
                    .ToList();

                // Like the per-group counts built above with DistinctBy, the overall totals keep
                // the first row per AutoNo, so each entry is counted and costed once even though
                // its cost columns repeat on every duplicate row. An entry linked to two vehicles
                // lands in two vehicle groups, so group totals can add up to more than these.
                var uniqueItems = items.GroupBy(i => i.AutoNo).Select(g => g.First()).ToList();
                int totalCount = uniqueItems.Count;
                int totalOpen = uniqueItems.Count(i => i.ClosedOff != "Y");
                int totalClosed = uniqueItems.Count(i => i.ClosedOff == "Y");
                // The resolution rate is closed entries as a percentage of all entries, rounded to
                // one decimal: 3 closed of 8 gives 37.5. It is 0 when nothing matched, which
                // avoids dividing by zero. The decimal cast avoids integer division.
                decimal resolutionRatePct = totalCount > 0 ? Math.Round((decimal)totalClosed / totalCount * 100m, 1) : 0m;

                decimal totalCostExcl = uniqueItems.Sum(i => i.TotalCostExcl);
                decimal totalCostIncl = uniqueItems.Sum(i => i.TotalCostIncl);

                // These counts use the incident-type classification, not the severity label, and
                // entries left as "NCR" fall in none of them.
                int totalIncidents = uniqueItems.Count(i => i.Classification == "INCIDENT");
                int totalAccidents = uniqueItems.Count(i => i.Classification == "ACCIDENT");
                int totalNcrs = uniqueItems.Count(i => i.Classification == "NON-CONFORMANCE");

                // Items holds every row including join duplicates, while Totals cover distinct
                // entries. Company is null when companyinfo has no row.
                return Ok(new AiRegisterReportResponseDto
                {
                    ReportTypeInfo = reportTypeInfo,
                    SelectionInfo = selectionInfo,
                    DateRangeInfo = dateRangeInfo,
                    FullHeaderInfo = fullHeaderInfo,
                    SiteText = siteText,
                    Company = company,
                    Items = items,
                    Groups = groups,
                    Totals = new AiRegisterReportTotalsDto
                    {
                        TotalRecords = totalCount,
                        TotalOpen = totalOpen,
                        TotalClosed = totalClosed,
                        ResolutionRatePct = resolutionRatePct,
                        TotalCostExcl = totalCostExcl,
                        TotalCostIncl = totalCostIncl,
                        TotalIncidents = totalIncidents,
                        TotalAccidents = totalAccidents,
                        TotalNcrs = totalNcrs,
                        TotalGroups = groups.Count
                    }
                });
            }
            catch (Exception ex)
            {
                // The caller receives a fixed message with the exception text in detail.
                return StatusCode(500, new { message = "Error loading A/I Register report", detail = ex.Message });
            }
        }
    }
}
