/*
 * Serves one page of non-conformance register records, filtered and sorted from the query string,
 * together with summary counts. GetList turns each supplied filter into a SQL condition plus a
 * Dapper parameter, and joins them into a single WHERE clause that both a count query and a row
 * query use. A third query counts statuses over the whole register with no filters. The sort
 * column and direction come from a fixed mapping, and the caller gets rows, paging totals and the
 * summary in one JSON object.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// statusTab is matched case-insensitively against "active", "review" and "closed"; any
        /// other value adds no status condition, so all statuses are listed.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetList(
            [FromQuery] string statusTab = "active",
            [FromQuery] string? ncrNo = null,
            [FromQuery] string? regNo = null,
            [FromQuery] string? driverNo = null,
            [FromQuery] string? debCode = null,
            [FromQuery] string? subCode = null,
            [FromQuery] int? siteNo = null,
            [FromQuery] int? causeType = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string? isIncident = null,
            [FromQuery] string? isAccident = null,
            [FromQuery] string? isNonConformance = null,
            [FromQuery] string? search = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 25,
            [FromQuery] string sortBy = "AIDATE",
            [FromQuery] string sortDirection = "DESC")
        {
            // A page below 1 becomes 1, but a pageSize outside 1..500 resets to 25 rather than
            // being capped at 500; for example page 3 with pageSize 25 gives offset 50.
            if (page < 1) page = 1;
            if (pageSize < 1 || pageSize > 500) pageSize = 25;
            int offset = (page - 1) * pageSize;

            try
            {
                // The using declaration disposes the connection when the try block exits,
                // including when an exception jumps to the catch.
                using var connection = _dbConnectionFactory.CreateConnection();

                // Dynamic WHERE builder
                var conditions = new List<string>();
                // This one parameter set serves both the count query and the data query, so each
                // name added here must match a placeholder in the shared WHERE clause.
                var parameters = new DynamicParameters();

                // statusTab filter
                if (string.Equals(statusTab, "active", StringComparison.OrdinalIgnoreCase))
                {
                    // A null CLOSEDOFF counts as open, so records that were never closed off still
                    // appear under active.
                    conditions.Add("IFNULL(ar.CLOSEDOFF, 'N') = 'N'");
                }
                else if (string.Equals(statusTab, "review", StringComparison.OrdinalIgnoreCase))
                {
                    // Review means closed, flagged for review, and with REVEIWED still null or
                    // 'N'.
                    conditions.Add("ar.CLOSEDOFF = 'Y' AND ar.TOBEREVIEWED = 'Y' AND IFNULL(ar.REVEIWED, 'N') = 'N'");
                }
                else if (string.Equals(statusTab, "closed", StringComparison.OrdinalIgnoreCase))
                {
                    // Closed means either reviewed after being flagged, or never flagged and never
                    // reviewed; a closed record with a null TOBEREVIEWED, or with TOBEREVIEWED 'N'
                    // and REVEIWED 'Y', falls in none of the three tabs.
                    conditions.Add("ar.CLOSEDOFF = 'Y' AND ((ar.TOBEREVIEWED = 'Y' AND ar.REVEIWED = 'Y') OR (ar.TOBEREVIEWED = 'N' AND IFNULL(ar.REVEIWED, 'N') = 'N'))");
                }

                // The NCR number is a trimmed substring match, so "12" matches any NCRNO that
                // contains 12.
                if (!string.IsNullOrWhiteSpace(ncrNo))
                {
                    conditions.Add("ar.NCRNO LIKE @NcrNo");
                    parameters.Add("NcrNo", "%" + ncrNo.Trim() + "%");
                }
                // The debtor code must match exactly after trimming.
                if (!string.IsNullOrWhiteSpace(debCode))
                {
                    conditions.Add("ar.DEBCODE = @DebCode");
                    parameters.Add("DebCode", debCode.Trim());
                }
                // A siteNo of zero or below is treated as no site filter, as is a causeType of
                // zero or below further down.
                if (siteNo.HasValue && siteNo.Value > 0)
                {
                    conditions.Add("ar.SITENO = @SiteNo");
                    parameters.Add("SiteNo", siteNo.Value);
                }
                if (causeType.HasValue && causeType.Value > 0)
                {
                    conditions.Add("ar.AICAUSETYPE = @CauseType");
                    parameters.Add("CauseType", causeType.Value);
                }

                // Date ranges
                if (startDate.HasValue)
                {
                    // The start date is cut to midnight with .Date, so the first day is included
                    // in full.
                    conditions.Add("ar.AIDATE >= @StartDate");
                    parameters.Add("StartDate", startDate.Value.Date);
                }
                if (endDate.HasValue)
                {
                    conditions.Add("ar.AIDATE <= @EndDate");
                    // The end date is also cut to midnight, so if AIDATE holds a time of day,
                    // entries later on the end day fail the <= test.
                    parameters.Add("EndDate", endDate.Value.Date);
                }

                // Boolean flags
                if (isIncident == "Y") conditions.Add("ar.NCRINCIDENT = 'Y'");
                // Each flag filter applies only when its value is exactly "Y"; "y", "true" or any
                // other value is ignored, and the flags combine with AND.
                if (isAccident == "Y") conditions.Add("ar.NCRACCIDENT = 'Y'");
                if (isNonConformance == "Y") conditions.Add("ar.NCRNCR = 'Y'");

                // Sub code / Reg no / Driver no via EXISTS subqueries
                if (!string.IsNullOrWhiteSpace(subCode))
                {
                    // EXISTS keeps one row per register record even when several linked companies
                    // match, where a join would repeat the record.
                    conditions.Add("EXISTS (SELECT 1 FROM aicompanies comp WHERE comp.AINO = ar.AUTONO AND comp.SUBCODE = @SubCode)");
                    parameters.Add("SubCode", subCode.Trim());
                }
                if (!string.IsNullOrWhiteSpace(regNo))
                {
                    // Registration numbers are a substring match on the linked vehicles, like the
                    // NCR number filter.
                    conditions.Add("EXISTS (SELECT 1 FROM aivehicles v WHERE v.AINO = ar.AUTONO AND v.TRUCKREG LIKE @RegNo)");
                    parameters.Add("RegNo", "%" + regNo.Trim() + "%");
                }
                if (!string.IsNullOrWhiteSpace(driverNo))
                {
                    // Driver numbers must match exactly on a linked employee.
                    conditions.Add("EXISTS (SELECT 1 FROM aiemployees e WHERE e.AINO = ar.AUTONO AND e.DRIVERNO = @DriverNo)");
                    parameters.Add("DriverNo", driverNo.Trim());
                }

                // General search
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The OR group is wrapped in parentheses so that the surrounding AND joins
                    // treat it as one condition; one parameter serves all four columns.
                    conditions.Add("(ar.NCRNO LIKE @Search OR ar.TITLE LIKE @Search OR ar.PLACE LIKE @Search OR ar.COMMENTS LIKE @Search)");
                    parameters.Add("Search", "%" + search.Trim() + "%");
                }

                // With statusTab "active" and siteNo 3 this gives "WHERE IFNULL(ar.CLOSEDOFF, 'N')
                // = 'N' AND ar.SITENO = @SiteNo"; with no conditions it is empty and every record
                // qualifies.
                string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

                // Sort mapping to prevent SQL injection
                string sortColumn = sortBy?.ToUpper() switch
                {
                    "NCRNO" => "ar.NCRNO",
                    "TITLE" => "ar.TITLE",
                    "AIDATE" => "ar.AIDATE",
                    "SITENAME" => "s.DESCRIPTION",
                    "CAUSENAME" => "ac.NAME",
                    _ => "ar.AIDATE"
                };

                // Only "ASC" in any case gives ascending order; null or any other text gives DESC.
                string sortDir = string.Equals(sortDirection, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

                // Query 1: Count
                string countQuery = @"
                    SELECT COUNT(DISTINCT ar.AUTONO)
                    FROM airegister ar
                    LEFT JOIN aitypes ac ON ac.`NO` = ar.AICAUSETYPE
                    LEFT JOIN sites s ON s.CODE = ar.SITENO
                    " + whereClause;

                // The count applies the same WHERE clause and parameters as the data query, so
                // totalCount matches the filtered rows across all pages rather than just this
                // page.
                int totalCount = await connection.ExecuteScalarAsync<int>(countQuery, parameters);

                // Query 2: Summary stats
                const string statsQuery = @"
                    SELECT 
                        COUNT(CASE WHEN IFNULL(CLOSEDOFF, 'N') = 'N' THEN 1 END) AS ActiveCount,
                        COUNT(CASE WHEN CLOSEDOFF = 'Y' AND TOBEREVIEWED = 'Y' AND IFNULL(REVEIWED, 'N') = 'N' THEN 1 END) AS ReviewCount,
                        COUNT(CASE WHEN CLOSEDOFF = 'Y' AND ((TOBEREVIEWED = 'Y' AND REVEIWED = 'Y') OR (TOBEREVIEWED = 'N' AND IFNULL(REVEIWED, 'N') = 'N')) THEN 1 END) AS ClosedCount,
                        COUNT(CASE WHEN NCRINCIDENT = 'Y' THEN 1 END) AS TotalIncidents,
                        COUNT(CASE WHEN NCRACCIDENT = 'Y' THEN 1 END) AS TotalAccidents,
                        COUNT(CASE WHEN NCRNCR = 'Y' THEN 1 END) AS TotalNcrs
                    FROM airegister";

                // The stats query ignores every filter and counts the whole register, using the
                // same status expressions as the tabs; if it returns no row, stats is null and
                // each summary figure falls back to 0.
                var stats = await connection.QueryFirstOrDefaultAsync<dynamic>(statsQuery);

                // Query 3: Data Rows
                var dataQuery = $@"
                    SELECT 
                        ar.AUTONO AS AutoNo,
                        ar.NCRNO AS NcrNo,
                        ar.TITLE AS Title,
                        ar.AIDATE AS AiDate,
                        ar.AITIME AS AiTime,
                        ar.CLOSEDOFF AS ClosedOff,
                        ar.CODATE AS CoDate,
                        ar.PLACE AS Place,
                        ar.SITENO AS SiteNo,
                        s.DESCRIPTION AS SiteName,
                        ar.PROVINCENO AS ProvinceNo,
                        p.DESCRIPTION AS ProvinceName,
                        ar.CITYNO AS CityNo,
                        c.DESCRIPTION AS CityName,
                        ar.AICAUSETYPE AS AiCauseType,
                        ac.NAME AS CauseName,
                        ar.DEBCODE AS DebCode,
                        cl.DEB_NAME AS DebName,
                        ar.DEBCONTACT AS DebContact,
                        ar.NCRINCIDENT AS NcrIncident,
                        ar.NCRACCIDENT AS NcrAccident,
                        ar.NCRNCR AS NcrNcr,
                        ar.TOBEREVIEWED AS ToBeReviewed,
                        ar.TOBEREVIEDEDDATE AS ToBeReviewedDate,
                        ar.REVEIWED AS Reviewed,
                        ar.REVIEWEDDATE AS ReviewedDate,
                        ar.REVEIWEDUSER AS ReviewedUser,
                        ar.TONCR AS ToNcr,
                        ar.INSURANCE AS Insurance,
                        ar.INSURANCECOMPLETED AS InsuranceCompleted,
                        ar.NCRCOMPLETED AS NcrCompleted,
                        ar.NONCOMCOMPLETED AS NonComCompleted,
                        ar.CAUSECOMPLETED AS CauseCompleted,
                        ar.RISKCOMPLETED AS RiskCompleted,
                        ar.ACTIONSCOMPLETED AS ActionsCompleted,
                        ar.CORRECTCOMPLETED AS CorrectCompleted,
                        IFNULL((SELECT SUM(IFNULL(AMOUNTEXCL, 0)) FROM aicosts WHERE AINO = ar.AUTONO), 0) AS TotalCostExcl,
                        (SELECT COUNT(1) FROM aivehicles WHERE AINO = ar.AUTONO) AS VehicleCount,
                        (SELECT COUNT(1) FROM aiemployees WHERE AINO = ar.AUTONO) AS EmployeeCount
                    FROM airegister ar
                    LEFT JOIN aitypes ac ON ac.`NO` = ar.AICAUSETYPE
                    LEFT JOIN sites s ON s.CODE = ar.SITENO
                    LEFT JOIN aiprovince p ON p.AUTONO = ar.PROVINCENO
                    LEFT JOIN aicity c ON c.AUTONO = ar.CITYNO
                    LEFT JOIN clients cl ON cl.DEB_CODE = ar.DEBCODE
                    {whereClause}
                    ORDER BY {sortColumn} {sortDir}, ar.AUTONO DESC
                    LIMIT @PageSize OFFSET @Offset";

                // Paging values are added after the count query has run and are bound as
                // parameters; the ORDER BY tie-break on ar.AUTONO DESC keeps page order stable
                // when sort values repeat.
                parameters.Add("PageSize", pageSize);
                parameters.Add("Offset", offset);

                // Columns are mapped to AiRegisterListItem by their AS aliases, so renaming an
                // alias breaks the mapping for that property.
                var rows = await connection.QueryAsync<AiRegisterListItem>(dataQuery, parameters);
                var resultList = rows.ToList();

                // totalPages rounds up, so 51 records at pageSize 25 gives 3 pages and 0 records
                // gives 0.
                return Ok(new
                {
                    data = resultList,
                    totalCount,
                    currentPage = page,
                    pageSize,
                    totalPages = (int)Math.Ceiling((double)totalCount / pageSize),
                    summary = new
                    {
                        activeCount = (int)(stats?.ActiveCount ?? 0),
                        reviewCount = (int)(stats?.ReviewCount ?? 0),
                        closedCount = (int)(stats?.ClosedCount ?? 0),
                        totalIncidents = (int)(stats?.TotalIncidents ?? 0),
                        totalAccidents = (int)(stats?.TotalAccidents ?? 0),
                        totalNcrs = (int)(stats?.TotalNcrs ?? 0)
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure in the three queries returns 500 with the exception message in the
                // body instead of rethrowing.
                return StatusCode(500, new { message = "Error fetching non-conformance records", error = ex.Message });
            }
        }
    }
}
