/*
 * Serves a GET endpoint that reports, for each combination of incident, accident and
 * non-conformance flags, the latest register date and the days since it up to an as-of moment. It
 * builds a single SQL statement in a StringBuilder. The statement starts with a date cut-off, then
 * adds site, fleet and group filters, then GROUP BY and ORDER BY clauses chosen by groupBy, with
 * values bound through DynamicParameters. Each returned row is mapped to one of five types, given
 * a day count and a group key and name, and turned into a DTO. Header texts, the company row and
 * totals are then added, and any exception becomes a 500 response.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using System.Text;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// The query options are integer codes. fleetType is 0 own, 1 subs or 2 all. groupBy is 0
        /// company, 1 client, 2 vehicle or 3 driver, and any other value, including the default 4,
        /// means overall by type. "ALL" or blank in subCode or filterKey means no filter.
        /// </summary>
        [HttpGet("types-days-report")]
        public async Task<IActionResult> GetTypesDaysReport(
            [FromQuery] string asOfDate,
            [FromQuery] int fleetType = 2,
            [FromQuery] int groupBy = 4,
            [FromQuery] int? siteCode = null,
            [FromQuery] string? subCode = null,
            [FromQuery] string? filterKey = null)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // A supplied date is moved to the last tick of that day, so register entries dated
                // any time on the as-of day still pass the "<=" cut-off. A missing date uses the
                // current time instead. Unparseable text makes DateTime.Parse throw, which is
                // reported as a 500.
                DateTime dAsOf = !string.IsNullOrWhiteSpace(asOfDate)
                    ? DateTime.Parse(asOfDate).Date.AddDays(1).AddTicks(-1)
                    : DateTime.Now;

                // Every join is LEFT OUTER, so register rows without company, vehicle, employee,
                // driver or client rows still count, with nulls in those columns. Columns not in
                // the chosen GROUP BY are wrapped in MAX so each group yields one value. AIDATE
                // uses MAX so each group returns its most recent entry.
                var sql = new StringBuilder(@"
                    SELECT 
                        ar.NCRINCIDENT AS NcrIncident,
                        ar.NCRACCIDENT AS NcrAccident,
                        ar.NCRNCR AS NcrNcr,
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
                    WHERE ar.AIDATE <= @AsOfDate");

                var parameters = new DynamicParameters();
                parameters.Add("AsOfDate", dAsOf);

                // Only positive site codes filter. Zero, negatives and null all mean every site,
                // the same rule the site text lookup uses further down.
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    sql.Append(" AND ar.SITENO = @SiteCode");
                    parameters.Add("SiteCode", siteCode.Value);
                }

                // Apply Fleet Type filter
                if (fleetType == 0) // Own Fleet
                {
                    // Own fleet means the fixed sub code or no company row at all, because the
                    // left join leaves SUBCODE null. For this fleet type, subCode never enters the
                    // SQL.
                    sql.Append(" AND (ac.SUBCODE = '999999' OR ac.SUBCODE IS NULL)");
                }
                else if (fleetType == 1) // Subs Fleet
                {
                    // For subs fleet, a blank or "ALL" subCode keeps every row whose sub code is
                    // present and differs from the own-fleet code.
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
                else if (fleetType == 2) // All Fleet
                {
                    // For all fleets, the sub code only narrows when a specific one is given.
                    // Fleet type values other than 0, 1 and 2 add no fleet condition at all.
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        sql.Append(" AND ac.SUBCODE = @SubCode");
                        parameters.Add("SubCode", subCode);
                    }
                }

                // Apply Group Filter
                if (groupBy == 1 && !string.IsNullOrWhiteSpace(filterKey) && filterKey != "ALL")
                {
                    // filterKey only applies to the client, vehicle and driver groupings. With
                    // company or overall grouping it is ignored, even when given.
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

                // Apply GroupBy
                switch (groupBy)
                {
                    // Every grouping keeps the three flag columns first, so rows are ordered by
                    // flag combination and then by group key. The non-overall cases also group by
                    // company number and name, so a group that spans several sub-contractors
                    // yields one row per company.
                    case 0: // Company
                        sql.Append(" GROUP BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, si.CRNUMBER, si.CRNAME");
                        sql.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, si.CRNUMBER");
                        break;
                    case 1: // Client
                        sql.Append(" GROUP BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, si.CRNUMBER, si.CRNAME, ar.DEBCODE, ci.DEB_NAME");
                        sql.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ar.DEBCODE");
                        break;
                    case 2: // Vehicle
                        sql.Append(" GROUP BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, si.CRNUMBER, si.CRNAME, av.TRUCKREG");
                        sql.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, av.TRUCKREG");
                        break;
                    case 3: // Driver
                        sql.Append(" GROUP BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, si.CRNUMBER, si.CRNAME, ae.DRIVERNO, d.FULLNAMES");
                        sql.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR, ae.DRIVERNO");
                        break;
                    default: // Overall
                        sql.Append(" GROUP BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR");
                        sql.Append(" ORDER BY ar.NCRINCIDENT, ar.NCRACCIDENT, ar.NCRNCR");
                        break;
                }

                // Rows come back as dynamic objects, and the loop below reads their columns by the
                // aliases given in the SELECT list.
                var results = await connection.QueryAsync<dynamic>(sql.ToString(), parameters);
                var rawList = results.ToList();

                // Categorize into 5 AI types
                var items = new List<AiTypesDaysReportItemDto>();
                int autoCounter = 1;

                foreach (var row in rawList)
                {
                    // A null flag counts as "N", so a row with all flags null ends up treated like
                    // an all-"N" row.
                    string ncrIncident = row.NcrIncident?.ToString() ?? "N";
                    string ncrAccident = row.NcrAccident?.ToString() ?? "N";
                    string ncrNcr = row.NcrNcr?.ToString() ?? "N";

                    // Only the five exact flag patterns below pick a type. Every other pattern
                    // falls through to type 2. For example, Y/Y/N, all "N", all "Y" or a lowercase
                    // "y" are all reported as NON-CONFORMANCE.
                    int type = 2; // Default to Non-Conformance
                    string typeName = "NON-CONFORMANCE";

                    if (ncrIncident == "Y" && ncrAccident == "N" && ncrNcr == "N")
                    {
                        type = 0;
                        typeName = "INCIDENT";
                    }
                    else if (ncrIncident == "N" && ncrAccident == "Y" && ncrNcr == "N")
                    {
                        type = 1;
                        typeName = "ACCIDENT";
                    }
                    else if (ncrIncident == "N" && ncrAccident == "N" && ncrNcr == "Y")
                    {
                        type = 2;
                        typeName = "NON-CONFORMANCE";
                    }
                    else if (ncrIncident == "Y" && ncrAccident == "N" && ncrNcr == "Y")
                    {
                        type = 3;
                        typeName = "INCIDENT / NCR";
                    }
                    else if (ncrIncident == "N" && ncrAccident == "Y" && ncrNcr == "Y")
                    {
                        type = 4;
                        typeName = "ACCIDENT / NCR";
                    }

                    // Days are whole calendar days between the as-of date and the entry date, with
                    // both times dropped. For example, an entry dated three days before the as-of
                    // day gives 3. Math.Max keeps the result from going below zero, and a null
                    // date gives 0.
                    DateTime? date = row.AiDate != null ? Convert.ToDateTime(row.AiDate) : null;
                    int days = 0;
                    if (date != null)
                    {
                        days = Math.Max(0, (dAsOf.Date - date.Value.Date).Days);
                    }

                    string groupKeyStr = "";
                    string groupNameStr = "";

                    switch (groupBy)
                    {
                        case 0: // Company
                            // A missing company number falls back to the own-fleet code. That code
                            // is labelled OWN FLEET only when the row has no company name.
                            // Otherwise the name, or else the number, is used as the label.
                            groupKeyStr = !string.IsNullOrWhiteSpace(row.CrNumber?.ToString()) ? row.CrNumber.ToString() : "999999";
                            groupNameStr = !string.IsNullOrWhiteSpace(row.CrName?.ToString()) ? row.CrName.ToString() : (groupKeyStr == "999999" ? "OWN FLEET" : groupKeyStr);
                            break;
                        case 1: // Client
                            // Rows with no client code share the key "UNASSIGNED". Their label is
                            // the client name when present, otherwise the key itself.
                            groupKeyStr = !string.IsNullOrWhiteSpace(row.DebCode?.ToString()) ? row.DebCode.ToString() : "UNASSIGNED";
                            groupNameStr = !string.IsNullOrWhiteSpace(row.DebName?.ToString()) ? row.DebName.ToString() : groupKeyStr;
                            break;
                        case 2: // Vehicle
                            groupKeyStr = !string.IsNullOrWhiteSpace(row.RegNo?.ToString()) ? row.RegNo.ToString() : "UNASSIGNED";
                            // Vehicle grouping uses the registration for both the key and the
                            // label, since no separate vehicle name is selected.
                            groupNameStr = !string.IsNullOrWhiteSpace(row.RegNo?.ToString()) ? row.RegNo.ToString() : "Unassigned Vehicle";
                            break;
                        case 3: // Driver
                            groupKeyStr = !string.IsNullOrWhiteSpace(row.DriverNo?.ToString()) ? row.DriverNo.ToString() : "UNASSIGNED";
                            // The driver label falls back to "Driver #" plus the number, and to
                            // "Unassigned Driver" when the number is also blank. Blank numbers
                            // share the key "UNASSIGNED".
                            groupNameStr = !string.IsNullOrWhiteSpace(row.DriverName?.ToString()) ? row.DriverName.ToString() : 
                                           (!string.IsNullOrWhiteSpace(row.DriverNo?.ToString()) ? "Driver #" + row.DriverNo : "Unassigned Driver");
                            break;
                        default: // Overall
                            // With overall grouping the key is the type number. Several
                            // fall-through flag combinations can therefore share key "2" while
                            // appearing as separate items.
                            groupKeyStr = type.ToString();
                            groupNameStr = typeName;
                            break;
                    }

                    // AutoNo numbers items from 1 in the SQL ORDER BY sequence. The raw company,
                    // client, vehicle and driver fields are passed through as they are, whatever
                    // the grouping.
                    items.Add(new AiTypesDaysReportItemDto
                    {
                        AutoNo = autoCounter++,
                        AiType = type,
                        AiTypeName = typeName,
                        LastDate = date,
                        LastDays = days,
                        GroupKey = groupKeyStr,
                        GroupName = groupNameStr,
                        CrNumber = row.CrNumber?.ToString(),
                        CrName = row.CrName?.ToString(),
                        DebCode = row.DebCode?.ToString(),
                        DebName = row.DebName?.ToString(),
                        RegNo = row.RegNo?.ToString(),
                        DriverNo = row.DriverNo?.ToString(),
                        DriverName = row.DriverName?.ToString()
                    });
                }

                // Fetch company info
                var company = await connection.QueryFirstOrDefaultAsync(@"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1");

                // Fleet codes other than 0 and 1 display as ALL FLEET. A specific subCode is
                // appended to the text whatever the fleet type, including own fleet, where it was
                // not used to filter.
                string fleetText = fleetType == 0 ? "OWN FLEET" :
                                   fleetType == 1 ? "SUBS FLEET" : "ALL FLEET";
                if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                {
                    fleetText += " (" + subCode + ")";
                }

                // The labels follow the same codes as the SQL switch, so any unlisted groupBy
                // shows as overall.
                string groupText = groupBy switch
                {
                    0 => "GROUP BY COMPANY",
                    1 => "GROUP BY CLIENT",
                    2 => "GROUP BY VEHICLE",
                    3 => "GROUP BY DRIVER",
                    _ => "OVERALL (BY TYPE)"
                };

                string siteText = "ALL SITES";
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    // The site text stays "ALL SITES" when the lookup returns no row or a blank
                    // description.
                    var siteDesc = await connection.QueryFirstOrDefaultAsync<string>(
                        "SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo",
                        new { SiteNo = siteCode.Value });
                    if (!string.IsNullOrWhiteSpace(siteDesc))
                    {
                        siteText = siteDesc;
                    }
                }

                // Calculate Totals
                int totalGroupsCount = items.Count;
                // Totals count items, which are result rows, not distinct group keys. The average
                // is rounded to one decimal with Math.Round's default midpoint-to-even rule. For
                // example, days 3, 4 and 10 give 17 / 3 = 5.67, shown as 5.7. An empty list gives
                // zeros instead of letting Average, Max and Min throw.
                decimal avgDays = totalGroupsCount > 0 ? 
                    Math.Round((decimal)items.Average(x => x.LastDays), 1) : 0;
                int maxDays = totalGroupsCount > 0 ? items.Max(x => x.LastDays) : 0;
                int minDays = totalGroupsCount > 0 ? items.Min(x => x.LastDays) : 0;

                // Each type takes the lowest day count among its items, i.e. the most recent entry
                // of that type. With overall grouping there is one row per flag combination, but
                // type 2 can be shared by several fallthrough rows. Each is null when no
                // item has that type.
                var incidentDays = items.Where(x => x.AiType == 0).Select(x => (int?)x.LastDays).Min();
                var accidentDays = items.Where(x => x.AiType == 1).Select(x => (int?)x.LastDays).Min();
                var ncrDays = items.Where(x => x.AiType == 2).Select(x => (int?)x.LastDays).Min();
                var incidentNcrDays = items.Where(x => x.AiType == 3).Select(x => (int?)x.LastDays).Min();
                var accidentNcrDays = items.Where(x => x.AiType == 4).Select(x => (int?)x.LastDays).Min();

                // The date text shows only the day part. With no asOfDate given, it shows the
                // current date.
                var response = new AiTypesDaysReportResponseDto
                {
                    AsOfDateText = dAsOf.ToString("dd/MM/yyyy"),
                    SiteText = siteText,
                    FleetText = fleetText,
                    GroupText = groupText,
                    Company = company,
                    Items = items,
                    Totals = new AiTypesDaysReportTotalsDto
                    {
                        TotalGroups = totalGroupsCount,
                        AvgDaysSinceLast = avgDays,
                        MaxDaysSinceLast = maxDays,
                        MinDaysSinceLast = minDays,
                        IncidentDays = incidentDays,
                        AccidentDays = accidentDays,
                        NcrDays = ncrDays,
                        IncidentNcrDays = incidentNcrDays,
                        AccidentNcrDays = accidentNcrDays
                    }
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                // Any failure, including a bad date string or a database error, returns a 500
                // whose body carries a fixed message and the exception's message text.
                return StatusCode(500, new { error = "Error loading Days Since Last Types report", details = ex.Message });
            }
        }
    }
}
