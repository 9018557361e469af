/*
 * Builds the NCR review report: records that are closed off and flagged for review, narrowed by
 * the query-string filters and returned with per-record urgency and totals. A parameterised SQL
 * string is assembled in a StringBuilder, with each active filter appending an AND clause and,
 * where needed, a DynamicParameters entry. Dapper then runs the query, and the rows are collapsed
 * to one per AutoNo and mapped to AiReviewReportItemDto objects carrying urgency, classification
 * and severity labels. Company details and an optional site description are loaded with two
 * further queries. Finally the items are aggregated into AiReviewReportTotalsDto and the whole
 * response is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// filterMode selects the date window (0 to 5), and a value outside that range adds no date
        /// clause and keeps the title "ALL". fleetType 0 means own fleet, 1 subcontractor fleet,
        /// and 2 (the default) all fleet.
        /// </summary>
        [HttpGet("review-report")]
        public async Task<IActionResult> GetReviewReport(
            [FromQuery] int filterMode = 0,
            [FromQuery] string? dateFrom = null,
            [FromQuery] string? dateTo = null,
            [FromQuery] bool includeReviewed = false,
            [FromQuery] string? classification = "all",
            [FromQuery] int? siteCode = null,
            [FromQuery] string? subCode = null,
            [FromQuery] int fleetType = 2,
            [FromQuery] string? debCode = null,
            [FromQuery] int? causeCode = null,
            [FromQuery] string? search = null
        )
        {
            // Any exception, including a query or conversion failure, is turned into a 500
            // response carrying the exception message.
            try
            {
                // The using declaration disposes the connection when the try block exits, so all
                // three queries below must run before the return.
                using var connection = _dbConnectionFactory.CreateConnection();
                // The server's local date is used both for the SQL date boundaries and for the
                // DaysRemaining calculation, so the filter and the urgency labels agree on what
                // "today" is.
                var today = DateTime.Today;

                // The joins to aicompanies, aivehicles and aiemployees can yield several rows per
                // record, which is why costs and counts come from correlated subqueries
                // (unaffected by join fan-out) and why the rows are grouped by AutoNo later. The
                // fixed WHERE clause limits the report to records with TOBEREVIEWED and CLOSEDOFF
                // both 'Y'.
                var sb = new StringBuilder(@"
                    SELECT 
                        ar.AUTONO AS AutoNo,
                        ar.NCRNO AS NcrNo,
                        ar.AIDATE AS AiDate,
                        ar.AITIME AS AiTime,
                        ar.TITLE AS Title,
                        ar.PLACE AS Place,
                        ar.NCRINCIDENT AS NcrIncident,
                        ar.NCRACCIDENT AS NcrAccident,
                        ar.NCRNCR AS NcrNcr,
                        IFNULL(ar.CLOSEDOFF, 'N') AS ClosedOff,
                        ar.CODATE AS ClosedOffDate,
                        IFNULL(ar.TOBEREVIEWED, 'N') AS ToBeReviewed,
                        ar.TOBEREVIEDEDDATE AS ToBeReviewedDate,
                        IFNULL(ar.REVEIWED, 'N') AS Reviewed,
                        ar.REVIEWEDDATE AS ReviewedDate,
                        ar.REVEIWEDUSER AS ReviewedUser,
                        ar.TONCR AS ToNcr,
                        ar.AICAUSETYPE AS CauseCode,
                        IFNULL(arc.NAME, 'UNSPECIFIED CAUSE') AS CauseName,
                        ar.DEBCODE AS DebCode,
                        IFNULL(ci.DEB_NAME, ar.DEBCODE) AS DebName,
                        ac.SUBCODE AS SubCode,
                        IFNULL(si.CRNAME, 'OWN FLEET') AS SubName,
                        av.TRUCKREG AS RegNo,
                        ae.DRIVERNO AS DriverCode,
                        d.FULLNAMES AS DriverName,
                        s.DESCRIPTION AS SiteName,
                        ar.AITYPE AS Severity,
                        (SELECT IFNULL(SUM(AMOUNTEXCL), 0) FROM aicosts WHERE AINO = ar.AUTONO) AS TotalCostExcl,
                        (SELECT IFNULL(SUM(AMOUNTINCL), 0) FROM aicosts WHERE AINO = ar.AUTONO) AS TotalCostIncl,
                        (SELECT COUNT(1) FROM aivehicles WHERE AINO = ar.AUTONO) AS VehicleCount,
                        (SELECT COUNT(1) FROM aiemployees WHERE AINO = ar.AUTONO) AS EmployeeCount,
                        anc.DESCRIPTION AS NonComBlob,
                        aca.DESCRIPTION AS CorrectiveBlob,
                        arv.DESCRIPTION AS ReviewBlob
                    FROM airegister ar
                    LEFT OUTER JOIN aicompanies ac ON ac.AINO = ar.AUTONO
                    LEFT OUTER JOIN subgeneralinfo si ON si.CRNUMBER = ac.SUBCODE
                    LEFT OUTER JOIN aivehicles av ON av.AINO = ar.AUTONO
                    LEFT OUTER JOIN aiemployees ae ON ae.AINO = ar.AUTONO
                    LEFT OUTER JOIN aitypes arc ON arc.`NO` = ar.AICAUSETYPE
                    LEFT OUTER JOIN clients_info ci ON ci.DEB_CODE = ar.DEBCODE
                    LEFT OUTER JOIN drivers d ON d.DRIVERNO = ae.DRIVERNO
                    LEFT OUTER JOIN sites s ON s.CODE = ar.SITENO
                    LEFT OUTER JOIN ainoncom anc ON anc.AINO = ar.AUTONO
                    LEFT OUTER JOIN aicorrect aca ON aca.AINO = ar.AUTONO
                    LEFT OUTER JOIN aireview arv ON arv.AINO = ar.AUTONO
                    WHERE ar.TOBEREVIEWED = 'Y'
                      AND ar.CLOSEDOFF = 'Y'");

                // Every filter value is bound through this parameter set rather than concatenated
                // into the SQL text.
                var parameters = new DynamicParameters();
                // Today is always bound, even though only filterMode 1 refers to it.
                parameters.Add("Today", today);

                // 1) Reviewed visibility
                if (!includeReviewed)
                {
                    // The test uses the same IFNULL as the select, so a null counts as not
                    // reviewed.
                    sb.Append(" AND IFNULL(ar.REVEIWED, 'N') = 'N'");
                }

                // 2) Compute date boundaries on the server using server's local 'Today'
                string selectionTitle = "ALL";
                // Modes 2 to 4 set only an upper bound, so records whose review date has already
                // passed also appear. For example, mode 2 with today as day 10 keeps every review
                // date up to day 17, overdue ones included.
                switch (filterMode)
                {
                    // Mode 0 adds no date clause.
                    case 0:
                        selectionTitle = "ALL";
                        break;
                    case 1:
                        selectionTitle = "PASS REVIEW DATE";
                        // A strict less-than, so a record due today is not counted as past its
                        // review date.
                        sb.Append(" AND ar.TOBEREVIEDEDDATE < @Today");
                        break;
                    case 2:
                        selectionTitle = "REVIEW DATE IN 7 DAYS";
                        sb.Append(" AND ar.TOBEREVIEDEDDATE <= @Plus7");
                        parameters.Add("Plus7", today.AddDays(7));
                        break;
                    case 3:
                        selectionTitle = "REVIEW DATE IN 15 DAYS";
                        sb.Append(" AND ar.TOBEREVIEDEDDATE <= @Plus15");
                        parameters.Add("Plus15", today.AddDays(15));
                        break;
                    case 4:
                        selectionTitle = "REVIEW DATE IN 30 DAYS";
                        sb.Append(" AND ar.TOBEREVIEDEDDATE <= @Plus30");
                        parameters.Add("Plus30", today.AddDays(30));
                        break;
                    case 5:
                        selectionTitle = "CUSTOM DATE RANGE";
                        // In custom mode each bound is optional. A missing or unparseable string
                        // simply drops that bound, and with neither bound the mode behaves like
                        // mode 0 except for its title.
                        if (!string.IsNullOrWhiteSpace(dateFrom) && DateTime.TryParse(dateFrom, out var from))
                        {
                            sb.Append(" AND ar.TOBEREVIEDEDDATE >= @DateFrom");
                            // Only the date part is kept, so a time given in dateFrom is ignored
                            // and the range starts at midnight.
                            parameters.Add("DateFrom", from.Date);
                        }
                        if (!string.IsNullOrWhiteSpace(dateTo) && DateTime.TryParse(dateTo, out var to))
                        {
                            sb.Append(" AND ar.TOBEREVIEDEDDATE <= @DateTo");
                            // Extending the upper bound to the last tick of the day includes any
                            // time on that day. A dateTo of day D becomes D 23:59:59.9999999.
                            parameters.Add("DateTo", to.Date.AddDays(1).AddTicks(-1));
                        }
                        break;
                }

                // 3) Classification filtering
                if (!string.IsNullOrWhiteSpace(classification) && classification.ToLower() != "all")
                {
                    // The comparison ignores case, and a classification other than incident,
                    // accident or ncr adds no clause, giving the same result as "all".
                    if (classification.ToLower() == "incident")
                        sb.Append(" AND ar.NCRINCIDENT = 'Y'");
                    else if (classification.ToLower() == "accident")
                        sb.Append(" AND ar.NCRACCIDENT = 'Y'");
                    else if (classification.ToLower() == "ncr")
                        sb.Append(" AND ar.NCRNCR = 'Y'");
                }

                // 4) Site filtering
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    // A siteCode of zero or below counts as "all sites" and adds no clause.
                    sb.Append(" AND ar.SITENO = @SiteCode");
                    parameters.Add("SiteCode", siteCode.Value);
                }

                // 5) Contract/Fleet mapping and subcontractor filtering
                if (fleetType == 0) // Own Fleet
                {
                    // Own fleet covers the '999999' code and also records with no matching
                    // aicompanies row, whose SUBCODE comes back NULL from the left join.
                    sb.Append(" AND (ac.SUBCODE = '999999' OR ac.SUBCODE IS NULL)");
                }
                else if (fleetType == 1) // Subs Fleet
                {
                    // The "ALL" sentinel is matched case-sensitively.
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        // With a specific subcontractor chosen, the equality test already excludes
                        // NULL and '999999' unless that code is requested.
                        sb.Append(" AND ac.SUBCODE = @SubCode");
                        parameters.Add("SubCode", subCode);
                    }
                    else
                    {
                        // Without a specific subcontractor, both own-fleet forms are excluded.
                        sb.Append(" AND ac.SUBCODE <> '999999' AND ac.SUBCODE IS NOT NULL");
                    }
                }
                else if (fleetType == 2) // All Fleet
                {
                    // In all-fleet mode a subcontractor code still narrows the rows, while an
                    // empty code or "ALL" leaves them unfiltered. Any other fleetType value gets
                    // no fleet clause at all.
                    if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                    {
                        sb.Append(" AND ac.SUBCODE = @SubCode");
                        parameters.Add("SubCode", subCode);
                    }
                }

                // 6) Client/Debtor filtering
                if (!string.IsNullOrWhiteSpace(debCode) && debCode != "ALL")
                {
                    // Matches the debtor code on the register row itself, so it does not depend on
                    // the clients_info join.
                    sb.Append(" AND ar.DEBCODE = @DebCode");
                    parameters.Add("DebCode", debCode);
                }

                // 7) Cause filtering
                if (causeCode.HasValue && causeCode.Value > 0)
                {
                    // A causeCode of zero or below means "all causes".
                    sb.Append(" AND ar.AICAUSETYPE = @CauseCode");
                    parameters.Add("CauseCode", causeCode.Value);
                }

                // 8) Search filtering
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The nullable columns are wrapped in IFNULL so that a missing value compares
                    // as an empty string and cannot turn the OR chain into an unknown result. The
                    // driver and registration tests can match on any joined row, but only one row
                    // per record is kept later.
                    sb.Append(@" AND (
                        ar.NCRNO LIKE @Search 
                        OR IFNULL(ar.TITLE, '') LIKE @Search 
                        OR IFNULL(arc.NAME, '') LIKE @Search 
                        OR IFNULL(ci.DEB_NAME, '') LIKE @Search 
                        OR IFNULL(si.CRNAME, '') LIKE @Search 
                        OR IFNULL(av.TRUCKREG, '') LIKE @Search 
                        OR IFNULL(d.FULLNAMES, '') LIKE @Search
                        OR IFNULL(ar.PLACE, '') LIKE @Search)");
                    // The trimmed term is wrapped in % for a contains match. Any % or _ the user
                    // types keeps its LIKE wildcard meaning.
                    parameters.Add("Search", $"%{search.Trim()}%");
                }

                // Newest records come first, with ties broken by NCR number descending. GroupBy
                // preserves first-seen order, so the deduplicated list keeps this sort.
                sb.Append(" ORDER BY ar.AIDATE DESC, ar.NCRNO DESC");

                // Results come back as dynamic rows, so every field below is converted by hand.
                var rows = await connection.QueryAsync<dynamic>(sb.ToString(), parameters);
                // Collapses the join duplicates to one row per AutoNo. The first row wins, so
                // RegNo, DriverCode and DriverName come from whichever vehicle or employee row
                // appeared first. The key is cast to object because the lambda is working with a
                // dynamic value.
                var list = rows.GroupBy(r => (object)r.AutoNo).Select(g => g.First()).ToList();

                // Build structured output objects
                var items = new List<AiReviewReportItemDto>();
                foreach (var r in list)
                {
                    DateTime? reviewDate = r.ToBeReviewedDate == null ? null : Convert.ToDateTime(r.ToBeReviewedDate);
                    int daysRemaining = 0;
                    bool overdue = false;
                    // This default is overwritten in every branch below.
                    string urgencyStatus = "due_30d";
                    string statusText = "";

                    // If already reviewed, show as Reviewed
                    bool isReviewed = string.Equals((string?)r.Reviewed, "Y", StringComparison.OrdinalIgnoreCase);
                    // Reviewed status takes priority over the date, so a reviewed record keeps
                    // daysRemaining 0 and overdue false even when its review date has passed.
                    if (isReviewed)
                    {
                        urgencyStatus = "reviewed";
                        statusText = "Reviewed";
                    }
                    else if (reviewDate.HasValue)
                    {
                        // The difference is counted in whole days. With today as day 10, a review
                        // date of day 7 gives -3 and shows "Overdue (3d)", while day 15 gives 5
                        // and falls into due_7d.
                        daysRemaining = (reviewDate.Value.Date - today).Days;
                        if (daysRemaining < 0)
                        {
                            overdue = true;
                            urgencyStatus = "overdue";
                            statusText = $"Overdue ({Math.Abs(daysRemaining)}d)";
                        }
                        else if (daysRemaining == 0)
                        {
                            urgencyStatus = "due_today";
                            statusText = "Due Today";
                        }
                        else if (daysRemaining <= 7)
                        {
                            urgencyStatus = "due_7d";
                            statusText = $"Due in {daysRemaining}d";
                        }
                        else if (daysRemaining <= 15)
                        {
                            urgencyStatus = "due_15d";
                            statusText = $"Due in {daysRemaining}d";
                        }
                        else if (daysRemaining <= 30)
                        {
                            urgencyStatus = "due_30d";
                            statusText = $"Due in {daysRemaining}d";
                        }
                        else
                        {
                            urgencyStatus = "future";
                            statusText = $"Due in {daysRemaining}d";
                        }
                    }
                    else
                    {
                        // A record with no review date is labelled pending but placed in the
                        // due_30d bucket, so it is counted in DueIn30DaysCount.
                        statusText = "Review Pending";
                        urgencyStatus = "due_30d";
                    }

                    // Incident outranks accident, which outranks NCR, when several flags are set.
                    // With no flag set the label stays "NCR", which none of the three
                    // classification counters below counts.
                    string classificationLabel = "NCR";
                    if (string.Equals((string?)r.NcrIncident, "Y", StringComparison.OrdinalIgnoreCase))
                        classificationLabel = "INCIDENT";
                    else if (string.Equals((string?)r.NcrAccident, "Y", StringComparison.OrdinalIgnoreCase))
                        classificationLabel = "ACCIDENT";
                    else if (string.Equals((string?)r.NcrNcr, "Y", StringComparison.OrdinalIgnoreCase))
                        classificationLabel = "NON-CONFORMANCE";

                    // Severity codes 0 to 3 have names, and a null or any other code is shown as
                    // "STANDARD".
                    int? severity = r.Severity == null ? null : (int?)Convert.ToInt32(r.Severity);
                    string severityName = severity switch
                    {
                        0 => "MINOR",
                        1 => "MAJOR",
                        2 => "FATALITY",
                        3 => "MULTIPLE FATALITIES",
                        _ => "STANDARD"
                    };

                    // The three description columns from the ainoncom, aicorrect and aireview
                    // joins are converted to text here.
                    var nonComText = ReadBlobString(r.NonComBlob);
                    var correctiveText = ReadBlobString(r.CorrectiveBlob);
                    var reviewText = ReadBlobString(r.ReviewBlob);

                    // The SQL already substitutes defaults for CauseName, DebName and SubName. The
                    // ?? fallbacks here only apply if those columns still arrive null, while costs
                    // and counts default to 0.
                    items.Add(new AiReviewReportItemDto
                    {
                        AutoNo = Convert.ToInt32(r.AutoNo),
                        NcrNo = (string?)r.NcrNo ?? "",
                        AiDate = r.AiDate == null ? null : Convert.ToDateTime(r.AiDate),
                        AiTime = r.AiTime == null ? null : r.AiTime.ToString(),
                        Title = (string?)r.Title,
                        Place = (string?)r.Place,
                        NcrIncident = (string?)r.NcrIncident,
                        NcrAccident = (string?)r.NcrAccident,
                        NcrNcr = (string?)r.NcrNcr,
                        ClosedOff = (string?)r.ClosedOff,
                        ClosedOffDate = r.ClosedOffDate == null ? null : Convert.ToDateTime(r.ClosedOffDate),
                        ToBeReviewed = (string?)r.ToBeReviewed,
                        ToBeReviewedDate = reviewDate,
                        Reviewed = (string?)r.Reviewed,
                        ReviewedDate = r.ReviewedDate == null ? null : Convert.ToDateTime(r.ReviewedDate),
                        ReviewedUser = (string?)r.ReviewedUser,
                        ToNcr = (string?)r.ToNcr,
                        CauseCode = r.CauseCode == null ? null : (int?)Convert.ToInt32(r.CauseCode),
                        CauseName = (string?)r.CauseName ?? "UNSPECIFIED CAUSE",
                        DebCode = (string?)r.DebCode,
                        DebName = (string?)r.DebName ?? "",
                        SubCode = (string?)r.SubCode,
                        SubName = (string?)r.SubName ?? "OWN FLEET",
                        RegNo = (string?)r.RegNo,
                        DriverCode = (string?)r.DriverCode,
                        DriverName = (string?)r.DriverName ?? "",
                        SiteName = (string?)r.SiteName,
                        Severity = severity,
                        SeverityName = severityName,
                        TotalCostExcl = r.TotalCostExcl == null ? 0 : Convert.ToDecimal(r.TotalCostExcl),
                        TotalCostIncl = r.TotalCostIncl == null ? 0 : Convert.ToDecimal(r.TotalCostIncl),
                        VehicleCount = r.VehicleCount == null ? 0 : Convert.ToInt32(r.VehicleCount),
                        EmployeeCount = r.EmployeeCount == null ? 0 : Convert.ToInt32(r.EmployeeCount),
                        DaysRemaining = daysRemaining,
                        Overdue = overdue,
                        UrgencyStatus = urgencyStatus,
                        Classification = classificationLabel,
                        StatusText = statusText,
                        NonConformanceText = nonComText,
                        CorrectiveActionText = correctiveText,
                        ReviewNotesText = reviewText
                    });
                }

                // Load company info
                var company = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1");

                // Compute descriptive texts for fleet and site
                string fleetText = fleetType == 0 ? "OWN FLEET" : fleetType == 1 ? "SUBS FLEET" : "ALL FLEET";
                // The subcontractor code is appended whatever the fleet type, so "OWN FLEET
                // (code)" can appear even though own-fleet mode ignores subCode in the query.
                if (!string.IsNullOrWhiteSpace(subCode) && subCode != "ALL")
                {
                    fleetText += $" ({subCode})";
                }

                // The site text stays "ALL SITES" when no site is selected or the site code has no
                // description.
                string siteText = "ALL SITES";
                if (siteCode.HasValue && siteCode.Value > 0)
                {
                    // A separate lookup is needed because the site name in the item rows is only
                    // present when at least one row was returned.
                    var siteDesc = await connection.QueryFirstOrDefaultAsync<string>(
                        "SELECT DESCRIPTION FROM sites WHERE CODE = @SiteNo",
                        new { SiteNo = siteCode.Value });
                    if (!string.IsNullOrWhiteSpace(siteDesc))
                    {
                        siteText = siteDesc;
                    }
                }

                // Aggregate totals
                int totalInPipeline = items.Count;
                // Only unreviewed items whose review date is already past are marked Overdue.
                int overdueCount = items.Count(i => i.Overdue);
                // The due counts are cumulative: DueIn15 includes everything in DueIn7, and
                // DueIn30 includes both plus pending items without a date. Reviewed and "future"
                // items appear in none of them.
                int dueIn7 = items.Count(i => !i.Overdue && (i.UrgencyStatus == "due_today" || i.UrgencyStatus == "due_7d"));
                int dueIn15 = items.Count(i => !i.Overdue && (i.UrgencyStatus == "due_today" || i.UrgencyStatus == "due_7d" || i.UrgencyStatus == "due_15d"));
                int dueIn30 = items.Count(i => !i.Overdue && (i.UrgencyStatus == "due_today" || i.UrgencyStatus == "due_7d" || i.UrgencyStatus == "due_15d" || i.UrgencyStatus == "due_30d"));
                // This is an exact match on uppercase "Y", while the urgency logic above ignores
                // case.
                int reviewedCount = items.Count(i => i.Reviewed == "Y");

                // The sums use the per-record subquery totals, so they are not inflated by the
                // join duplicates.
                decimal totalCostExcl = items.Sum(i => i.TotalCostExcl);
                decimal totalCostIncl = items.Sum(i => i.TotalCostIncl);

                int incidentCount = items.Count(i => i.Classification == "INCIDENT");
                int accidentCount = items.Count(i => i.Classification == "ACCIDENT");
                int ncrCount = items.Count(i => i.Classification == "NON-CONFORMANCE");
                // The average divides by all items, not just those classified as non-conformance.
                // For example, 1000 over 3 items gives 333.33, using Math.Round's default to-even
                // rounding, and an empty list yields 0 instead of dividing by zero.
                decimal avgCostPerNcr = totalInPipeline > 0 ? Math.Round(totalCostExcl / totalInPipeline, 2) : 0;

                var response = new AiReviewReportResponseDto
                {
                    SelectionTitle = selectionTitle,
                    FilterMode = filterMode,
                    SelectionDateText = today.ToString("dd/MM/yyyy"),
                    FleetText = fleetText,
                    SiteText = siteText,
                    Company = company,
                    Items = items,
                    Totals = new AiReviewReportTotalsDto
                    {
                        TotalInPipeline = totalInPipeline,
                        OverdueCount = overdueCount,
                        DueIn7DaysCount = dueIn7,
                        DueIn15DaysCount = dueIn15,
                        DueIn30DaysCount = dueIn30,
                        ReviewedCount = reviewedCount,
                        TotalCostExcl = totalCostExcl,
                        TotalCostIncl = totalCostIncl,
                        IncidentCount = incidentCount,
                        AccidentCount = accidentCount,
                        NcrCount = ncrCount,
                        AvgCostPerNcr = avgCostPerNcr
                    }
                };

                // The company value is the raw dynamic row and is null when companyinfo is empty.
                return Ok(response);
            }
            catch (Exception ex)
            {
                // The client receives the exception's message text in the details field.
                return StatusCode(500, new { error = "Error loading NCR Review report", details = ex.Message });
            }
        }
    }
}
