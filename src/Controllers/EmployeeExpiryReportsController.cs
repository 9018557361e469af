/*
 * Serves an HTTP API that reports when employee documents and follow-ups fall due, reading
 * driver-related tables through Dapper on connections from DbConnectionFactory. The lookups action
 * returns the code lists a client uses to fill the filter parameters of the other two actions. The
 * report and stats actions both call FetchReportItems, which runs one SQL query per document type
 * (two for medicals) over drivers joined to sites, employee types and companies, and appends the
 * shared WHERE fragments from BuildBaseFilters. The controller then works out days remaining from
 * each expiry date and counts them with ComputeStats; the report action also filters by window and
 * search text and sorts. Each action opens and disposes its own connection and turns any exception
 * into a 500 carrying the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Actions resolve to api/reports/employee-expiry/lookups, /report and /stats under this prefix.
/// </summary>
[ApiController]
[Route("api/reports/employee-expiry")]
public class EmployeeExpiryReportsController : ControllerBase
{
    /// <summary>
    /// The controller holds no connection of its own; each action asks the factory for a new one,
    /// so nothing is shared between requests.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;

    public EmployeeExpiryReportsController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Runs seven independent queries one after another on the same connection and returns each
    /// result as a list of Code/Description rows. The codes line up with the report filters: site
    /// CODE feeds siteCode, trimmed CRNUMBER feeds companyCode, employee type CODE feeds
    /// employeeTypeCode, and the medical CODE, induction AUTONO, training AUTONO and condition
    /// AUTONO feed subTypeId for the matching report type.
    /// </summary>
    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        try
        {
            // The using declaration disposes the connection when the method exits, including on
            // the path that returns the 500.
            using var conn = _dbConnectionFactory.CreateConnection();
            
            // COALESCE reads a NULL SUSPENDED as 'N', so only rows explicitly marked 'Y' are left
            // out; medicals and inductions use the same rule, while companies, employee types,
            // trainings and conditions are not filtered on suspension.
            var sitesQuery = "SELECT CODE as Code, DESCRIPTION as Description FROM sites WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
            // Non-generic QueryAsync yields dynamic rows whose members are the aliased columns
            // Code and Description.
            var sites = (await conn.QueryAsync(sitesQuery)).ToList();

            // Codes are trimmed here because BuildBaseFilters compares TRIM(d.CRNUMBER) with a
            // trimmed parameter. A blank or NULL name falls back to the code, so a company with
            // number ABC and no name shows Description ABC. Rows whose number is NULL or blank are
            // excluded, and the sort uses the fallback Description.
            var companiesQuery = @"
                    SELECT TRIM(CRNUMBER) as Code, COALESCE(NULLIF(TRIM(CRNAME), ''), TRIM(CRNUMBER)) as Description 
                    FROM subgeneralinfo 
                    WHERE CRNUMBER IS NOT NULL AND TRIM(CRNUMBER) != '' 
                    ORDER BY Description ASC";
            var companies = (await conn.QueryAsync(companiesQuery)).ToList();

            var employeeTypesQuery = "SELECT CODE as Code, DESCRIPTION as Description FROM employeetypes ORDER BY DESCRIPTION ASC";
            var employeeTypes = (await conn.QueryAsync(employeeTypesQuery)).ToList();

            var medicalsQuery = "SELECT CODE as Code, DESCRIPTION as Description FROM medicals WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
            var medicals = (await conn.QueryAsync(medicalsQuery)).ToList();

            // AUTONO is exposed as Code because FetchReportItems matches subTypeId against
            // di.INDUCTIONO, which the induction query joins to inductions.AUTONO; trainings and
            // conditions below follow the same pattern through TRAININGNO and MEDICALCONDITION.
            var inductionsQuery = "SELECT AUTONO as Code, DESCRIPTION as Description FROM inductions WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
            var inductions = (await conn.QueryAsync(inductionsQuery)).ToList();

            var trainingsQuery = "SELECT AUTONO as Code, DESCRIPTION as Description FROM drivertraining ORDER BY DESCRIPTION ASC";
            var trainings = (await conn.QueryAsync(trainingsQuery)).ToList();

            var illnessesQuery = "SELECT AUTONO as Code, DESCRIPTION as Description FROM medicalconditions ORDER BY DESCRIPTION ASC";
            var illnesses = (await conn.QueryAsync(illnessesQuery)).ToList();

            // Anonymous-object member names become the JSON keys, so the client reads sites,
            // companies, employeeTypes, medicals, inductions, trainings and illnesses.
            return Ok(new
            {
                sites,
                companies,
                employeeTypes,
                medicals,
                inductions,
                trainings,
                illnesses
            });
        }
        catch (Exception ex)
        {
            // A failure in any of the seven queries discards the lists already loaded and returns
            // only the error, with the exception message in Details.
            return StatusCode(500, new { Error = "Failed to load employee expiry lookups", Details = ex.Message });
        }
    }

    /// <summary>
    /// Loads rows for one report type or ALL, grades each by days to expiry, computes counts over
    /// everything loaded, then narrows by window and search and sorts. Defaults give license rows,
    /// no window limit, expired rows left out of the day windows, every site, company and employee
    /// type, and only drivers whose suspended flag reads N. subTypeId narrows only the medical,
    /// induction, training and illness queries, including when reportType is ALL.
    /// </summary>
    [HttpGet("report")]
    public async Task<IActionResult> GetEmployeeExpiryReport(
        [FromQuery] string reportType = "LICENSE",
        [FromQuery] string window = "ALL",
        [FromQuery] bool includeExpired = false,
        [FromQuery] int? siteCode = null,
        [FromQuery] string? companyCode = null,
        [FromQuery] int? employeeTypeCode = null,
        [FromQuery] string suspended = "N",
        [FromQuery] int? subTypeId = null,
        [FromQuery] string? search = null)
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // Taken once so every row in the request is measured against the same day;
            // DateTime.Today is the server's local date with no time part.
            var today = DateTime.Today;

            // Use a list to aggregate matching report items
            var items = await FetchReportItems(conn, reportType, siteCode, companyCode, employeeTypeCode, suspended, subTypeId);

            // Compute DaysRemaining and status for all items before stats and filtering
            foreach (var item in items)
            {
                // Every query keeps only rows whose expiry column is not NULL, so this branch is
                // taken for each fetched row; a row without a date would keep DaysRemaining 0 and
                // an empty Status.
                if (item.ExpiryDate.HasValue)
                {
                    // Both sides are plain dates, so the difference is whole calendar days: expiry
                    // three days from today gives 3, today gives 0, yesterday gives -1.
                    var days = (item.ExpiryDate.Value.Date - today).Days;
                    item.DaysRemaining = days;
                    // Status bands are exclusive, each starting just above the previous limit:
                    // 0–7, 8–14, 15–21, 22–30, 31–45, 46–60, then VALID above 60. For example 10
                    // days gives EXPIRING_14 and 61 gives VALID, while a document due today (0) is
                    // EXPIRING_7 rather than EXPIRED.
                    if (days < 0)
                    {
                        item.Status = "EXPIRED";
                    }
                    else if (days <= 7)
                    {
                        item.Status = "EXPIRING_7";
                    }
                    else if (days <= 14)
                    {
                        item.Status = "EXPIRING_14";
                    }
                    else if (days <= 21)
                    {
                        item.Status = "EXPIRING_21";
                    }
                    else if (days <= 30)
                    {
                        item.Status = "EXPIRING_30";
                    }
                    else if (days <= 45)
                    {
                        item.Status = "EXPIRING_45";
                    }
                    else if (days <= 60)
                    {
                        item.Status = "EXPIRING_60";
                    }
                    else
                    {
                        item.Status = "VALID";
                    }
                }
            }

            // Calculate global stats for full dataset first
            var stats = ComputeStats(items);

            // Filter by visual report window
            var filtered = items.AsEnumerable();
            // The window is upper-cased, so 30days and 30_DAYS both match; a null window, ALL, or
            // any unrecognised value matches no case and keeps every row.
            switch (window?.ToUpperInvariant())
            {
                case "EXPIRED":
                    // EXPIRED and VALID ignore includeExpired.
                    filtered = filtered.Where(x => x.DaysRemaining < 0);
                    break;
                case "7_DAYS":
                case "7DAYS":
                    // Unlike the Status bands, day windows are cumulative from today, so 30_DAYS
                    // keeps 0–30 and includes the 7-, 14- and 21-day rows. With includeExpired the
                    // lower bound is dropped, so a row at -5 is kept as well.
                    filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 7) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 7);
                    break;
                case "14_DAYS":
                // 15_DAYS is accepted as another spelling of this window but uses the 14-day
                // limit, so a row with 15 days remaining is not included.
                case "15_DAYS":
                case "14DAYS":
                    filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 14) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 14);
                    break;
                case "21_DAYS":
                case "21DAYS":
                    filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 21) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 21);
                    break;
                case "30_DAYS":
                case "30DAYS":
                    filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 30) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 30);
                    break;
                case "45_DAYS":
                case "45DAYS":
                    filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 45) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 45);
                    break;
                case "60_DAYS":
                case "60DAYS":
                    filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 60) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 60);
                    break;
                case "VALID":
                    // Keeps exactly the rows whose Status is VALID, more than 60 days out.
                    filtered = filtered.Where(x => x.DaysRemaining > 60);
                    break;
            }

            // Search filter
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Trimmed and lower-cased once; each field below is lower-cased per row, making
                // the test a case-insensitive substring match, e.g. smi matches Smith.
                var q = search.Trim().ToLowerInvariant();
                // A row is kept if any of these twelve text fields contains the text; a NULL field
                // counts as no match instead of throwing. CellNumber and Code are not searched.
                // The predicate is still deferred and runs over the in-memory list.
                filtered = filtered.Where(x =>
                    (x.EmployeeNo?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.FullNames?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.FirstNames?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.Surname?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.IdNumber?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.PassportNo?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.DocumentNo?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.DocumentTitle?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.CompanyName?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.SiteName?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.EmployeeTypeName?.ToLowerInvariant().Contains(q) ?? false) ||
                    (x.ExtraInfo?.ToLowerInvariant().Contains(q) ?? false)
                );
            }

            // Ascending DaysRemaining puts the most overdue rows first, then the soonest due, with
            // ties ordered by FullNames. Enumerating here is when the window and search predicates
            // actually run.
            var result = filtered.OrderBy(x => x.DaysRemaining).ThenBy(x => x.FullNames).ToList();

            // totalRecords counts rows after window and search, whereas stats.Total counts every
            // fetched row, so they differ whenever either filter is active. reportType and window
            // are echoed as received, not upper-cased.
            return Ok(new
            {
                reportType,
                window,
                includeExpired,
                totalRecords = result.Count,
                stats,
                items = result
            });
        }
        catch (Exception ex)
        {
            // Any failure in fetching or filtering returns only this error, with the exception
            // message in Details.
            return StatusCode(500, new { Error = "Failed to load employee expiry report", Details = ex.Message });
        }
    }

    /// <summary>
    /// Fetches every report type at once with the same base filters and no subTypeId, so the
    /// medical counts include the primary driver records, and returns one count set per type plus
    /// an overall set. It sets DaysRemaining but not Status and applies no window or search.
    /// </summary>
    [HttpGet("stats")]
    public async Task<IActionResult> GetGlobalStats(
        [FromQuery] int? siteCode = null,
        [FromQuery] string? companyCode = null,
        [FromQuery] int? employeeTypeCode = null,
        [FromQuery] string suspended = "N")
    {
        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            var today = DateTime.Today;

            // ALL makes FetchReportItems run nine queries one after another on this connection:
            // one per type plus the second medical query.
            var allItems = await FetchReportItems(conn, "ALL", siteCode, companyCode, employeeTypeCode, suspended, null);

            // Only DaysRemaining is needed here because ComputeStats reads nothing else.
            foreach (var item in allItems)
            {
                if (item.ExpiryDate.HasValue)
                {
                    item.DaysRemaining = (item.ExpiryDate.Value.Date - today).Days;
                }
            }

            // Rows are split on the ReportType literal each SQL query selects, so these strings
            // must match those constants exactly. Since every row carries one of these eight
            // values, Overall.Total equals the sum of the eight Totals.
            var stats = new EmployeeExpiryStatsDto
            {
                License = ComputeStats(allItems.Where(x => x.ReportType == "LICENSE")),
                Pdp = ComputeStats(allItems.Where(x => x.ReportType == "PDP")),
                Medical = ComputeStats(allItems.Where(x => x.ReportType == "MEDICAL")),
                Induction = ComputeStats(allItems.Where(x => x.ReportType == "INDUCTION")),
                Training = ComputeStats(allItems.Where(x => x.ReportType == "TRAINING")),
                Passport = ComputeStats(allItems.Where(x => x.ReportType == "PASSPORT")),
                WorkPermit = ComputeStats(allItems.Where(x => x.ReportType == "WORK_PERMIT")),
                Illness = ComputeStats(allItems.Where(x => x.ReportType == "ILLNESS")),
                Overall = ComputeStats(allItems)
            };

            // The DTO is returned directly, so its property names form the JSON shape.
            return Ok(stats);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { Error = "Failed to load employee expiry stats", Details = ex.Message });
        }
    }

    /// <summary>
    /// Counts a set of rows by DaysRemaining. Expired (below 0), In60Days (0–60) and Valid (above
    /// 60) split every row, so Total = Expired + In60Days + Valid, while In7Days through In60Days
    /// are cumulative: a row 5 days out adds one to all six In counters. An empty input gives all
    /// zeros.
    /// </summary>
    private static ExpiryStatsCountDto ComputeStats(IEnumerable<EmployeeExpiryRowDto> items)
    {
        // Materialised once because callers often pass a deferred Where over another list, and the
        // input is counted eight more times below.
        var list = items.ToList();
        return new ExpiryStatsCountDto
        {
            Total = list.Count,
            Expired = list.Count(x => x.DaysRemaining < 0),
            In7Days = list.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 7),
            In14Days = list.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 14),
            In21Days = list.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 21),
            In30Days = list.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 30),
            In45Days = list.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 45),
            In60Days = list.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 60),
            Valid = list.Count(x => x.DaysRemaining > 60)
        };
    }

    /// <summary>
    /// Builds the row list for one report type, or for all eight when cleanType is ALL, appending
    /// each query's results in fixed order: license, PDP, medical, induction, training, passport,
    /// work permit, illness. A type name matching no block gives an empty list without error.
    /// Queries run sequentially on the caller's connection, and each block asks BuildBaseFilters
    /// for a fresh parameter set, so a SubTypeId added in one block never reaches another.
    /// </summary>
    private async Task<List<EmployeeExpiryRowDto>> FetchReportItems(
        IDbConnection conn, string reportType, int? siteCode, string? companyCode, int? employeeTypeCode, string suspended, int? subTypeId)
    {
        var result = new List<EmployeeExpiryRowDto>();

        // Upper-casing makes the type case-insensitive, so pdp selects the PDP block.
        string cleanType = reportType.ToUpperInvariant();

        // 1. DRIVER LICENSE
        if (cleanType == "LICENSE" || cleanType == "ALL")
        {
            // Every query aliases drivers as d and ends with its WHERE clause, which lets the AND
            // fragments from BuildBaseFilters be appended directly. FullNames falls back to first
            // names plus surname when blank; CompanyCode falls back to 999999 when CRNUMBER is
            // NULL; CompanyName takes the subgeneralinfo name, else for 999999 the first
            // companyinfo name or Own Fleet, else the raw CRNUMBER. Only expiry dates after
            // 1990-01-01 are kept. License rows have no row of their own, hence Id 0.
            var query = @"
                    SELECT 
                        0 as Id,
                        'LICENSE' as ReportType,
                        'Driver License' as ReportTypeLabel,
                        TRIM(d.DRIVERNO) as EmployeeNo,
                        COALESCE(TRIM(d.DRIVERNAMES), '') as FirstNames,
                        COALESCE(TRIM(d.DRIVERSURENAME), '') as Surname,
                        COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) as FullNames,
                        COALESCE(TRIM(d.DRIVERID), '') as IdNumber,
                        COALESCE(TRIM(d.DRIVERPASSPORT), '') as PassportNo,
                        COALESCE(TRIM(d.DRIVERCELL), '') as CellNumber,
                        COALESCE(TRIM(d.CRNUMBER), '999999') as CompanyCode,
                        COALESCE(TRIM(sg.CRNAME), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) as CompanyName,
                        d.SITECODE as SiteCode,
                        COALESCE(s.DESCRIPTION, '') as SiteName,
                        COALESCE(et.DESCRIPTION, '') as EmployeeTypeName,
                        COALESCE(d.DRIVERSUSPENDED, 'N') as Suspended,
                        COALESCE(TRIM(d.DRIVERLICENSE), '') as DocumentNo,
                        'Driver License' as DocumentTitle,
                        COALESCE(TRIM(d.LICENSECODE), 'EC') as Code,
                        NULL as IssueDate,
                        d.DRIVERLICENSEEXPDATE as ExpiryDate,
                        '' as ExtraInfo,
                        '' as FollowedUp,
                        NULL as DateFollowedUp
                    FROM drivers d
                    LEFT JOIN sites s ON d.SITECODE = s.CODE
                    LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                    WHERE d.DRIVERLICENSEEXPDATE IS NOT NULL AND d.DRIVERLICENSEEXPDATE > '1990-01-01'";

            // User values go in only as bound parameters; only fixed text is appended to the SQL.
            var (filters, parameters) = BuildBaseFilters(siteCode, companyCode, employeeTypeCode, suspended);
            query += filters;

            // Dapper maps each column to the EmployeeExpiryRowDto property of the same name, so an
            // alias and its property must be renamed together.
            var items = await conn.QueryAsync<EmployeeExpiryRowDto>(query, parameters);
            result.AddRange(items);
        }

        // 2. PROFESSIONAL DRIVING PERMIT (PDP)
        if (cleanType == "PDP" || cleanType == "ALL")
        {
            // Reads the same driver row as the license query but keys on the PDP expiry date, and
            // DocumentNo still shows the license number. ExtraInfo lists the categories flagged Y
            // on the driver's highest-AUTONO driverslicpdp row, joined with a comma by CONCAT_WS,
            // which skips the NULL entries, so a row with only goods flagged gives Goods (G).
            var query = @"
                    SELECT 
                        0 as Id,
                        'PDP' as ReportType,
                        'PrDP Permit' as ReportTypeLabel,
                        TRIM(d.DRIVERNO) as EmployeeNo,
                        COALESCE(TRIM(d.DRIVERNAMES), '') as FirstNames,
                        COALESCE(TRIM(d.DRIVERSURENAME), '') as Surname,
                        COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) as FullNames,
                        COALESCE(TRIM(d.DRIVERID), '') as IdNumber,
                        COALESCE(TRIM(d.DRIVERPASSPORT), '') as PassportNo,
                        COALESCE(TRIM(d.DRIVERCELL), '') as CellNumber,
                        COALESCE(TRIM(d.CRNUMBER), '999999') as CompanyCode,
                        COALESCE(TRIM(sg.CRNAME), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) as CompanyName,
                        d.SITECODE as SiteCode,
                        COALESCE(s.DESCRIPTION, '') as SiteName,
                        COALESCE(et.DESCRIPTION, '') as EmployeeTypeName,
                        COALESCE(d.DRIVERSUSPENDED, 'N') as Suspended,
                        COALESCE(TRIM(d.DRIVERLICENSE), '') as DocumentNo,
                        'Professional Driving Permit (PrDP)' as DocumentTitle,
                        COALESCE(TRIM(d.LICENSECODE), 'EC') as Code,
                        NULL as IssueDate,
                        d.DRIVERPDPEXPDATE as ExpiryDate,
                        (
                            SELECT CONCAT_WS(', ',
                                CASE WHEN lp.DANGEROUSGOODS = 'Y' THEN 'Dangerous Goods (D)' ELSE NULL END,
                                CASE WHEN lp.POEPLE = 'Y' THEN 'Passengers (P)' ELSE NULL END,
                                CASE WHEN lp.GOODS = 'Y' THEN 'Goods (G)' ELSE NULL END
                            )
                            FROM driverslicpdp lp
                            WHERE lp.DRIVERNO = d.DRIVERNO
                            ORDER BY lp.AUTONO DESC
                            LIMIT 1
                        ) as ExtraInfo,
                        '' as FollowedUp,
                        NULL as DateFollowedUp
                    FROM drivers d
                    LEFT JOIN sites s ON d.SITECODE = s.CODE
                    LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                    WHERE d.DRIVERPDPEXPDATE IS NOT NULL AND d.DRIVERPDPEXPDATE > '1990-01-01'";

            var (filters, parameters) = BuildBaseFilters(siteCode, companyCode, employeeTypeCode, suspended);
            query += filters;

            var items = await conn.QueryAsync<EmployeeExpiryRowDto>(query, parameters);
            result.AddRange(items);
        }

        // 3. MEDICAL CERTIFICATES (from drivermedicals linked via driverno, and drivers.DRIVERMEDICALEXPDATE)
        if (cleanType == "MEDICAL" || cleanType == "ALL")
        {
            // One row per certificate in drivermedicals, with its AUTONO as Id. The inner JOIN
            // drops certificates whose driver number has no drivers row, and the medicals join
            // supplies the title, defaulting to Medical Examination.
            var query = @"
                    SELECT 
                        m1.AUTONO as Id,
                        'MEDICAL' as ReportType,
                        'Medical Certificate' as ReportTypeLabel,
                        TRIM(d.DRIVERNO) as EmployeeNo,
                        COALESCE(TRIM(d.DRIVERNAMES), '') as FirstNames,
                        COALESCE(TRIM(d.DRIVERSURENAME), '') as Surname,
                        COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) as FullNames,
                        COALESCE(TRIM(d.DRIVERID), '') as IdNumber,
                        COALESCE(TRIM(d.DRIVERPASSPORT), '') as PassportNo,
                        COALESCE(TRIM(d.DRIVERCELL), '') as CellNumber,
                        COALESCE(TRIM(d.CRNUMBER), '999999') as CompanyCode,
                        COALESCE(TRIM(sg.CRNAME), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) as CompanyName,
                        d.SITECODE as SiteCode,
                        COALESCE(s.DESCRIPTION, '') as SiteName,
                        COALESCE(et.DESCRIPTION, '') as EmployeeTypeName,
                        COALESCE(d.DRIVERSUSPENDED, 'N') as Suspended,
                        CAST(m1.MEDICALCODE as CHAR) as DocumentNo,
                        COALESCE(m.DESCRIPTION, 'Medical Examination') as DocumentTitle,
                        '' as Code,
                        m1.MEDICALDATE as IssueDate,
                        m1.MEDICALEXPDATE as ExpiryDate,
                        CASE WHEN m1.REPORTUNTILEXP = 'Y' THEN 'Report Until Expires' ELSE '' END as ExtraInfo,
                        '' as FollowedUp,
                        NULL as DateFollowedUp
                    FROM drivermedicals m1
                    JOIN drivers d ON d.DRIVERNO = m1.DRIVERNO
                    LEFT JOIN medicals m ON m.CODE = m1.MEDICALCODE
                    LEFT JOIN sites s ON d.SITECODE = s.CODE
                    LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                    WHERE m1.MEDICALEXPDATE IS NOT NULL AND m1.MEDICALEXPDATE > '1990-01-01'";

            // SubTypeId is added afterwards to the same parameter set; its name differs from every
            // base parameter, so nothing clashes.
            var (filters, parameters) = BuildBaseFilters(siteCode, companyCode, employeeTypeCode, suspended);
            var medicalQuery = query + filters;

            // Only a positive id filters; null or 0 keeps every medical type.
            if (subTypeId.HasValue && subTypeId.Value > 0)
            {
                medicalQuery += " AND m1.MEDICALCODE = @SubTypeId";
                parameters.Add("SubTypeId", subTypeId.Value);
            }

            var items = await conn.QueryAsync<EmployeeExpiryRowDto>(medicalQuery, parameters);
            result.AddRange(items);

            // Also include the primary records from the drivers table for drivers without medical certificate rows
            if (!subTypeId.HasValue || subTypeId.Value <= 0)
            {
                // Fallback rows from drivers.DRIVERMEDICALEXPDATE, only for drivers with no
                // certificate row carrying a usable expiry, so a driver is not listed from both
                // sources. This query runs only without a subTypeId, because these rows carry no
                // medical code to match.
                var queryDrivers = @"
                        SELECT 
                            0 as Id,
                            'MEDICAL' as ReportType,
                            'Medical Certificate' as ReportTypeLabel,
                            TRIM(d.DRIVERNO) as EmployeeNo,
                            COALESCE(TRIM(d.DRIVERNAMES), '') as FirstNames,
                            COALESCE(TRIM(d.DRIVERSURENAME), '') as Surname,
                            COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) as FullNames,
                            COALESCE(TRIM(d.DRIVERID), '') as IdNumber,
                            COALESCE(TRIM(d.DRIVERPASSPORT), '') as PassportNo,
                            COALESCE(TRIM(d.DRIVERCELL), '') as CellNumber,
                            COALESCE(TRIM(d.CRNUMBER), '999999') as CompanyCode,
                            COALESCE(TRIM(sg.CRNAME), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) as CompanyName,
                            d.SITECODE as SiteCode,
                            COALESCE(s.DESCRIPTION, '') as SiteName,
                            COALESCE(et.DESCRIPTION, '') as EmployeeTypeName,
                            COALESCE(d.DRIVERSUSPENDED, 'N') as Suspended,
                            '' as DocumentNo,
                            'General Medical Fitness' as DocumentTitle,
                            '' as Code,
                            NULL as IssueDate,
                            d.DRIVERMEDICALEXPDATE as ExpiryDate,
                            'Primary Record' as ExtraInfo,
                            '' as FollowedUp,
                            NULL as DateFollowedUp
                        FROM drivers d
                        LEFT JOIN sites s ON d.SITECODE = s.CODE
                        LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                        WHERE d.DRIVERMEDICALEXPDATE IS NOT NULL AND d.DRIVERMEDICALEXPDATE > '1990-01-01'
                          AND d.DRIVERNO NOT IN (SELECT DISTINCT DRIVERNO FROM drivermedicals WHERE MEDICALEXPDATE IS NOT NULL AND MEDICALEXPDATE > '1990-01-01')";

                // The second query gets its own parameter set, built from the same filter
                // arguments.
                var (filtersDrivers, parametersDrivers) = BuildBaseFilters(siteCode, companyCode, employeeTypeCode, suspended);
                queryDrivers += filtersDrivers;

                var itemsDrivers = await conn.QueryAsync<EmployeeExpiryRowDto>(queryDrivers, parametersDrivers);
                result.AddRange(itemsDrivers);
            }
        }

        // 4. INDUCTIONS
        if (cleanType == "INDUCTION" || cleanType == "ALL")
        {
            // One row per driversinduction record with its AUTONO as Id; the title comes from
            // inductions through INDUCTIONO, defaulting to Safety Induction, and the induction
            // date is shown as IssueDate.
            var query = @"
                    SELECT 
                        di.AUTONO as Id,
                        'INDUCTION' as ReportType,
                        'Induction' as ReportTypeLabel,
                        TRIM(d.DRIVERNO) as EmployeeNo,
                        COALESCE(TRIM(d.DRIVERNAMES), '') as FirstNames,
                        COALESCE(TRIM(d.DRIVERSURENAME), '') as Surname,
                        COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) as FullNames,
                        COALESCE(TRIM(d.DRIVERID), '') as IdNumber,
                        COALESCE(TRIM(d.DRIVERPASSPORT), '') as PassportNo,
                        COALESCE(TRIM(d.DRIVERCELL), '') as CellNumber,
                        COALESCE(TRIM(d.CRNUMBER), '999999') as CompanyCode,
                        COALESCE(TRIM(sg.CRNAME), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) as CompanyName,
                        d.SITECODE as SiteCode,
                        COALESCE(s.DESCRIPTION, '') as SiteName,
                        COALESCE(et.DESCRIPTION, '') as EmployeeTypeName,
                        COALESCE(d.DRIVERSUSPENDED, 'N') as Suspended,
                        CAST(di.INDUCTIONO as CHAR) as DocumentNo,
                        COALESCE(i.DESCRIPTION, 'Safety Induction') as DocumentTitle,
                        '' as Code,
                        di.DRIVERINDUCTIONDATE as IssueDate,
                        di.DRIVERINDUCTIONEXPDATE as ExpiryDate,
                        '' as ExtraInfo,
                        '' as FollowedUp,
                        NULL as DateFollowedUp
                    FROM driversinduction di
                    JOIN drivers d ON d.DRIVERNO = di.DRIVERNO
                    LEFT JOIN inductions i ON i.AUTONO = di.INDUCTIONO
                    LEFT JOIN sites s ON d.SITECODE = s.CODE
                    LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                    WHERE di.DRIVERINDUCTIONEXPDATE IS NOT NULL AND di.DRIVERINDUCTIONEXPDATE > '1990-01-01'";

            var (filters, parameters) = BuildBaseFilters(siteCode, companyCode, employeeTypeCode, suspended);
            var inductionQuery = query + filters;

            // subTypeId is compared with INDUCTIONO, the induction AUTONO offered by the lookups
            // action.
            if (subTypeId.HasValue && subTypeId.Value > 0)
            {
                inductionQuery += " AND di.INDUCTIONO = @SubTypeId";
                parameters.Add("SubTypeId", subTypeId.Value);
            }

            var items = await conn.QueryAsync<EmployeeExpiryRowDto>(inductionQuery, parameters);
            result.AddRange(items);
        }

        // 5. ADDITIONAL TRAINING
        if (cleanType == "TRAINING" || cleanType == "ALL")
        {
            // One row per training matrix record with its AUTONO as Id. ExtraInfo joins with a
            // pipe the pass result (Y or N only), the percentage and a non-blank grade symbol, so
            // a pass at 80 with symbol B gives Passed | 80% | Grade: B, and absent parts are
            // skipped by CONCAT_WS.
            var query = @"
                    SELECT 
                        dtm.AUTONO as Id,
                        'TRAINING' as ReportType,
                        'Additional Training' as ReportTypeLabel,
                        TRIM(d.DRIVERNO) as EmployeeNo,
                        COALESCE(TRIM(d.DRIVERNAMES), '') as FirstNames,
                        COALESCE(TRIM(d.DRIVERSURENAME), '') as Surname,
                        COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) as FullNames,
                        COALESCE(TRIM(d.DRIVERID), '') as IdNumber,
                        COALESCE(TRIM(d.DRIVERPASSPORT), '') as PassportNo,
                        COALESCE(TRIM(d.DRIVERCELL), '') as CellNumber,
                        COALESCE(TRIM(d.CRNUMBER), '999999') as CompanyCode,
                        COALESCE(TRIM(sg.CRNAME), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) as CompanyName,
                        d.SITECODE as SiteCode,
                        COALESCE(s.DESCRIPTION, '') as SiteName,
                        COALESCE(et.DESCRIPTION, '') as EmployeeTypeName,
                        COALESCE(d.DRIVERSUSPENDED, 'N') as Suspended,
                        CAST(dtm.TRAININGNO as CHAR) as DocumentNo,
                        COALESCE(dt.DESCRIPTION, 'Training Certification') as DocumentTitle,
                        COALESCE(dtm.TRAININGSYMBOL, '') as Code,
                        dtm.COMPLETEDATE as IssueDate,
                        dtm.EXPDATE as ExpiryDate,
                        CONCAT_WS(' | ',
                            CASE WHEN dtm.TRAININGPASS = 'Y' THEN 'Passed' WHEN dtm.TRAININGPASS = 'N' THEN 'Failed' ELSE NULL END,
                            CASE WHEN dtm.TRAININGPERC IS NOT NULL THEN CONCAT(dtm.TRAININGPERC, '%') ELSE NULL END,
                            CASE WHEN dtm.TRAININGSYMBOL IS NOT NULL AND TRIM(dtm.TRAININGSYMBOL) != '' THEN CONCAT('Grade: ', dtm.TRAININGSYMBOL) ELSE NULL END
                        ) as ExtraInfo,
                        '' as FollowedUp,
                        NULL as DateFollowedUp
                    FROM drivertrainingmatrix dtm
                    JOIN drivers d ON d.DRIVERNO = dtm.DRIVERNO
                    LEFT JOIN drivertraining dt ON dt.AUTONO = dtm.TRAININGNO
                    LEFT JOIN sites s ON d.SITECODE = s.CODE
                    LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                    WHERE dtm.EXPDATE IS NOT NULL AND dtm.EXPDATE > '1990-01-01'";

            var (filters, parameters) = BuildBaseFilters(siteCode, companyCode, employeeTypeCode, suspended);
            var trainingQuery = query + filters;

            // TRAININGNO holds the drivertraining AUTONO that the lookups action returns as the
            // training Code.
            if (subTypeId.HasValue && subTypeId.Value > 0)
            {
                trainingQuery += " AND dtm.TRAININGNO = @SubTypeId";
                parameters.Add("SubTypeId", subTypeId.Value);
            }

            var items = await conn.QueryAsync<EmployeeExpiryRowDto>(trainingQuery, parameters);
            result.AddRange(items);
        }

        // 6. PASSPORT
        if (cleanType == "PASSPORT" || cleanType == "ALL")
        {
            // Passport rows come straight from drivers, so DocumentNo and PassportNo hold the same
            // passport number and there is no Id or IssueDate.
            var query = @"
                    SELECT 
                        0 as Id,
                        'PASSPORT' as ReportType,
                        'Passport' as ReportTypeLabel,
                        TRIM(d.DRIVERNO) as EmployeeNo,
                        COALESCE(TRIM(d.DRIVERNAMES), '') as FirstNames,
                        COALESCE(TRIM(d.DRIVERSURENAME), '') as Surname,
                        COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) as FullNames,
                        COALESCE(TRIM(d.DRIVERID), '') as IdNumber,
                        COALESCE(TRIM(d.DRIVERPASSPORT), '') as PassportNo,
                        COALESCE(TRIM(d.DRIVERCELL), '') as CellNumber,
                        COALESCE(TRIM(d.CRNUMBER), '999999') as CompanyCode,
                        COALESCE(TRIM(sg.CRNAME), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) as CompanyName,
                        d.SITECODE as SiteCode,
                        COALESCE(s.DESCRIPTION, '') as SiteName,
                        COALESCE(et.DESCRIPTION, '') as EmployeeTypeName,
                        COALESCE(d.DRIVERSUSPENDED, 'N') as Suspended,
                        COALESCE(TRIM(d.DRIVERPASSPORT), '') as DocumentNo,
                        'Passport Document' as DocumentTitle,
                        '' as Code,
                        NULL as IssueDate,
                        d.DRIVERPASSPORTEXPDATE as ExpiryDate,
                        '' as ExtraInfo,
                        '' as FollowedUp,
                        NULL as DateFollowedUp
                    FROM drivers d
                    LEFT JOIN sites s ON d.SITECODE = s.CODE
                    LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                    WHERE d.DRIVERPASSPORTEXPDATE IS NOT NULL AND d.DRIVERPASSPORTEXPDATE > '1990-01-01'";

            var (filters, parameters) = BuildBaseFilters(siteCode, companyCode, employeeTypeCode, suspended);
            query += filters;

            var items = await conn.QueryAsync<EmployeeExpiryRowDto>(query, parameters);
            result.AddRange(items);
        }

        // 7. WORK PERMIT
        if (cleanType == "WORK_PERMIT" || cleanType == "ALL")
        {
            // Work permit rows come straight from drivers in the same way, with the permit number
            // as DocumentNo.
            var query = @"
                    SELECT 
                        0 as Id,
                        'WORK_PERMIT' as ReportType,
                        'Work Permit' as ReportTypeLabel,
                        TRIM(d.DRIVERNO) as EmployeeNo,
                        COALESCE(TRIM(d.DRIVERNAMES), '') as FirstNames,
                        COALESCE(TRIM(d.DRIVERSURENAME), '') as Surname,
                        COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) as FullNames,
                        COALESCE(TRIM(d.DRIVERID), '') as IdNumber,
                        COALESCE(TRIM(d.DRIVERPASSPORT), '') as PassportNo,
                        COALESCE(TRIM(d.DRIVERCELL), '') as CellNumber,
                        COALESCE(TRIM(d.CRNUMBER), '999999') as CompanyCode,
                        COALESCE(TRIM(sg.CRNAME), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) as CompanyName,
                        d.SITECODE as SiteCode,
                        COALESCE(s.DESCRIPTION, '') as SiteName,
                        COALESCE(et.DESCRIPTION, '') as EmployeeTypeName,
                        COALESCE(d.DRIVERSUSPENDED, 'N') as Suspended,
                        COALESCE(TRIM(d.DRIVERWORKSPERMIT), '') as DocumentNo,
                        'Work Permit Document' as DocumentTitle,
                        '' as Code,
                        NULL as IssueDate,
                        d.DRIVERWORKSPERMITEXPDATE as ExpiryDate,
                        '' as ExtraInfo,
                        '' as FollowedUp,
                        NULL as DateFollowedUp
                    FROM drivers d
                    LEFT JOIN sites s ON d.SITECODE = s.CODE
                    LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                    WHERE d.DRIVERWORKSPERMITEXPDATE IS NOT NULL AND d.DRIVERWORKSPERMITEXPDATE > '1990-01-01'";

            var (filters, parameters) = BuildBaseFilters(siteCode, companyCode, employeeTypeCode, suspended);
            query += filters;

            var items = await conn.QueryAsync<EmployeeExpiryRowDto>(query, parameters);
            result.AddRange(items);
        }

        // 8. ILLNESS & FOLLOW-UP
        if (cleanType == "ILLNESS" || cleanType == "ALL")
        {
            // Illness rows use FOLLOWUPDATE as the expiry, so DaysRemaining counts toward the next
            // follow-up, and LASTREPORTDATE serves as IssueDate. Only this block fills FollowedUp
            // (NULL read as N) and DateFollowedUp. ExtraInfo always starts with Followed Up or
            // Pending Follow-up, then adds the follow-up date formatted as year-month-day and the
            // user code when present.
            var query = @"
                    SELECT 
                        dmc.AUTONO as Id,
                        'ILLNESS' as ReportType,
                        'Illness & Follow-up' as ReportTypeLabel,
                        TRIM(d.DRIVERNO) as EmployeeNo,
                        COALESCE(TRIM(d.DRIVERNAMES), '') as FirstNames,
                        COALESCE(TRIM(d.DRIVERSURENAME), '') as Surname,
                        COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) as FullNames,
                        COALESCE(TRIM(d.DRIVERID), '') as IdNumber,
                        COALESCE(TRIM(d.DRIVERPASSPORT), '') as PassportNo,
                        COALESCE(TRIM(d.DRIVERCELL), '') as CellNumber,
                        COALESCE(TRIM(d.CRNUMBER), '999999') as CompanyCode,
                        COALESCE(TRIM(sg.CRNAME), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) as CompanyName,
                        d.SITECODE as SiteCode,
                        COALESCE(s.DESCRIPTION, '') as SiteName,
                        COALESCE(et.DESCRIPTION, '') as EmployeeTypeName,
                        COALESCE(d.DRIVERSUSPENDED, 'N') as Suspended,
                        CAST(dmc.MEDICALCONDITION as CHAR) as DocumentNo,
                        COALESCE(mc.DESCRIPTION, 'Chronic Condition') as DocumentTitle,
                        COALESCE(dmc.USERCODE, '') as Code,
                        dmc.LASTREPORTDATE as IssueDate,
                        dmc.FOLLOWUPDATE as ExpiryDate,
                        CONCAT_WS(' | ',
                            CASE WHEN COALESCE(dmc.FOLLOWEDUP, 'N') = 'Y' THEN 'Followed Up' ELSE 'Pending Follow-up' END,
                            CASE WHEN dmc.DATEFOLLOWEDUP IS NOT NULL THEN CONCAT('Date: ', DATE_FORMAT(dmc.DATEFOLLOWEDUP, '%Y-%m-%d')) ELSE NULL END,
                            CASE WHEN dmc.USERCODE IS NOT NULL AND TRIM(dmc.USERCODE) != '' THEN CONCAT('Dr/User: ', dmc.USERCODE) ELSE NULL END
                        ) as ExtraInfo,
                        COALESCE(dmc.FOLLOWEDUP, 'N') as FollowedUp,
                        dmc.DATEFOLLOWEDUP as DateFollowedUp
                    FROM drivermedicalcondition dmc
                    JOIN drivers d ON d.DRIVERNO = dmc.DRIVERNO
                    LEFT JOIN medicalconditions mc ON mc.AUTONO = dmc.MEDICALCONDITION
                    LEFT JOIN sites s ON d.SITECODE = s.CODE
                    LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                    WHERE dmc.FOLLOWUPDATE IS NOT NULL AND dmc.FOLLOWUPDATE > '1990-01-01'";

            var (filters, parameters) = BuildBaseFilters(siteCode, companyCode, employeeTypeCode, suspended);
            var illnessQuery = query + filters;

            // subTypeId is compared with MEDICALCONDITION, the condition AUTONO that the lookups
            // action returns as the illness Code.
            if (subTypeId.HasValue && subTypeId.Value > 0)
            {
                illnessQuery += " AND dmc.MEDICALCONDITION = @SubTypeId";
                parameters.Add("SubTypeId", subTypeId.Value);
            }

            var items = await conn.QueryAsync<EmployeeExpiryRowDto>(illnessQuery, parameters);
            result.AddRange(items);
        }

        // Rows stay in block order and unsorted; sorting is left to the caller.
        return result;
    }

    /// <summary>
    /// Builds the AND fragments and matching parameters shared by every query, each referring to
    /// the drivers alias d. With no filter active it returns an empty string and an empty parameter
    /// set.
    /// </summary>
    private static (string Query, DynamicParameters Params) BuildBaseFilters(int? siteCode, string? companyCode, int? employeeTypeCode, string suspended)
    {
        var sb = new System.Text.StringBuilder();
        var p = new DynamicParameters();

        // Null or non-positive site codes mean every site.
        if (siteCode.HasValue && siteCode.Value > 0)
        {
            sb.Append(" AND d.SITECODE = @SiteCode");
            p.Add("SiteCode", siteCode.Value);
        }

        // Blank or exactly ALL means every company. Both sides are trimmed, so a stored code with
        // padding still matches the trimmed code from the lookups action.
        if (!string.IsNullOrWhiteSpace(companyCode) && companyCode != "ALL")
        {
            sb.Append(" AND TRIM(d.CRNUMBER) = TRIM(@CompanyCode)");
            p.Add("CompanyCode", companyCode.Trim());
        }

        // Null or non-positive employee type codes mean every type.
        if (employeeTypeCode.HasValue && employeeTypeCode.Value > 0)
        {
            sb.Append(" AND d.EMPLOYEETYPE = @EmployeeTypeCode");
            p.Add("EmployeeTypeCode", employeeTypeCode.Value);
        }

        // The default N keeps drivers that are not suspended, counting NULL as N; ALL drops the
        // filter. Other values are trimmed and upper-cased, so y becomes Y.
        if (!string.IsNullOrWhiteSpace(suspended) && suspended != "ALL")
        {
            sb.Append(" AND COALESCE(d.DRIVERSUSPENDED, 'N') = @Suspended");
            p.Add("Suspended", suspended.Trim().ToUpperInvariant());
        }

        // The caller must append the fragment and pass these parameters together; the fragment's
        // @names are bound only by this set.
        return (sb.ToString(), p);
    }

    /// <summary>
    /// One report row, filled by Dapper from the column aliases shared by every query;
    /// DaysRemaining and Status are not selected and are set by the actions afterwards.
    /// </summary>
    public class EmployeeExpiryRowDto
    {
        public int Id { get; set; }
        public string ReportType { get; set; } = string.Empty;
        public string ReportTypeLabel { get; set; } = string.Empty;
        public string EmployeeNo { get; set; } = string.Empty;
        public string FirstNames { get; set; } = string.Empty;
        public string Surname { get; set; } = string.Empty;
        public string FullNames { get; set; } = string.Empty;
        public string IdNumber { get; set; } = string.Empty;
        public string PassportNo { get; set; } = string.Empty;
        public string CellNumber { get; set; } = string.Empty;
        public string CompanyCode { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public int? SiteCode { get; set; }
        public string SiteName { get; set; } = string.Empty;
        public string EmployeeTypeName { get; set; } = string.Empty;
        public string Suspended { get; set; } = "N";
        public string DocumentNo { get; set; } = string.Empty;
        public string DocumentTitle { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        /// <summary>
        /// NULL for license, PDP, passport, work permit and primary medical rows, which select no
        /// issue date.
        /// </summary>
        public DateTime? IssueDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Stays 0 until an action computes it from ExpiryDate; ComputeStats, the window filters
        /// and the sort all read it.
        /// </summary>
        public int DaysRemaining { get; set; }
        /// <summary>
        /// Set only by the report action; rows from the stats action leave it empty.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public string ExtraInfo { get; set; } = string.Empty;
        /// <summary>
        /// Holds real values only for ILLNESS rows; other types select an empty string here and
        /// NULL for DateFollowedUp.
        /// </summary>
        public string FollowedUp { get; set; } = string.Empty;
        public DateTime? DateFollowedUp { get; set; }
    }

    /// <summary>
    /// One count set from ComputeStats; the In counters overlap, while Expired, In60Days and Valid
    /// do not.
    /// </summary>
    public class ExpiryStatsCountDto
    {
        public int Total { get; set; }
        public int Expired { get; set; }
        public int In7Days { get; set; }
        public int In14Days { get; set; }
        public int In21Days { get; set; }
        public int In30Days { get; set; }
        public int In45Days { get; set; }
        public int In60Days { get; set; }
        public int Valid { get; set; }
    }

    /// <summary>
    /// One count set per report type plus Overall; the initialisers give zeroed sets, and
    /// GetGlobalStats replaces all nine.
    /// </summary>
    public class EmployeeExpiryStatsDto
    {
        public ExpiryStatsCountDto License { get; set; } = new ExpiryStatsCountDto();
        public ExpiryStatsCountDto Pdp { get; set; } = new ExpiryStatsCountDto();
        public ExpiryStatsCountDto Medical { get; set; } = new ExpiryStatsCountDto();
        public ExpiryStatsCountDto Induction { get; set; } = new ExpiryStatsCountDto();
        public ExpiryStatsCountDto Training { get; set; } = new ExpiryStatsCountDto();
        public ExpiryStatsCountDto Passport { get; set; } = new ExpiryStatsCountDto();
        public ExpiryStatsCountDto WorkPermit { get; set; } = new ExpiryStatsCountDto();
        public ExpiryStatsCountDto Illness { get; set; } = new ExpiryStatsCountDto();
        public ExpiryStatsCountDto Overall { get; set; } = new ExpiryStatsCountDto();
    }
}
