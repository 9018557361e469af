/*
 * Serves read-only asset expiry reports for trucks and trailers over HTTP, built from SQL queries
 * run through Dapper on a connection from the injected factory. One endpoint returns the filter
 * lookup lists, two return row-level reports (vehicle licence dates, and permits plus inductions),
 * and one returns summary bucket counts only. Both row reports work the same way: one query per
 * asset or document kind is appended to a list, each row gets its days remaining and status in C#,
 * bucket counts are taken, then window and search filters are applied in memory and the rows are
 * sorted. Every action opens its own connection and reports any exception as a 500 carrying the
 * message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// All actions sit under api/reports/asset-expiry and share no state beyond the injected
    /// connection factory.
    /// </summary>
    [ApiController]
    [Route("api/reports/asset-expiry")]
    public class AssetExpiryReportsController : ControllerBase
    {
        /// <summary>
        /// Each action asks this factory for a new connection and disposes it when the action
        /// returns, so no connection outlives a request.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public AssetExpiryReportsController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        // ==========================================
        // GET LOOKUPS (Active Sites & Companies)
        // ==========================================
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // Runs five independent lookup queries in sequence on one connection and returns them
            // as one object, so the client can fill all its filter dropdowns from a single call.
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                // 1. Sites
                var sitesSql = "SELECT CODE as Code, DESCRIPTION as Description FROM sites WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
                // Rows are read as Dapper dynamic rows, so the JSON keys come straight from the
                // SQL aliases Code and Description; renaming an alias changes what the client
                // receives.
                var sites = (await conn.QueryAsync<object>(sitesSql)).ToList();

                // 2. Companies (TRIM CRNUMBER to prevent duplicate padding anomalies)
                var compSql = @"
                    SELECT TRIM(CRNUMBER) as Code, COALESCE(NULLIF(TRIM(CRNAME), ''), TRIM(CRNUMBER)) as Description 
                    FROM subgeneralinfo 
                    WHERE CRNUMBER IS NOT NULL AND TRIM(CRNUMBER) != '' 
                    ORDER BY Description ASC";
                // The description falls back to the trimmed number when the name is null or blank,
                // so a company with CRNUMBER ' 42 ' and an empty CRNAME is listed as Code '42',
                // Description '42'.
                var companies = (await conn.QueryAsync<object>(compSql)).ToList();

                // 3. Asset Categories
                var catSql = "SELECT CODE as Code, DESCRIPTION as Description FROM vehcategories WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
                var categories = (await conn.QueryAsync<object>(catSql)).ToList();

                // 4. Permit Types
                var permSql = "SELECT CODE as Code, DESCRIPTION as Description FROM permittypes ORDER BY DESCRIPTION ASC";
                var permitTypes = (await conn.QueryAsync<object>(permSql)).ToList();

                // 5. Mine Inductions
                var indSql = "SELECT AUTONO as Code, DESCRIPTION as Description FROM inductions WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
                // Induction codes come from AUTONO, not from a CODE column like the other lookups.
                var inductions = (await conn.QueryAsync<object>(indSql)).ToList();

                return Ok(new
                {
                    sites = sites,
                    companies = companies,
                    categories = categories,
                    permitTypes = permitTypes,
                    inductions = inductions
                });
            }
            catch (Exception ex)
            {
                // Any failure in any of the five queries discards the lists already loaded and
                // returns only the error message.
                return StatusCode(500, new { message = "Failed to load asset expiry lookups", detail = ex.Message });
            }
        }

        // ==========================================
        // GET LICENSE EXPIRY REPORT (truckinfo & trailerainfo)
        // ==========================================
        public class AssetLicenseExpiryRowDto
        {
            /// <summary>
            /// One row of the licence expiry report, filled by Dapper from the truck or trailer
            /// query aliases, with DaysRemaining and Status set afterwards in C#. AssetType is the
            /// literal 'TRUCK' or 'TRAILER' written by the query.
            /// </summary>
            public string AssetType { get; set; } = string.Empty; // TRUCK, TRAILER
            public string RegistrationNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string Make { get; set; } = string.Empty;
            public string Model { get; set; } = string.Empty;
            public string CategoryName { get; set; } = string.Empty;
            public string CompanyCode { get; set; } = string.Empty;
            public string CompanyName { get; set; } = string.Empty;
            public string SiteName { get; set; } = string.Empty;
            /// <summary>
            /// Taken from COFDATE; both queries drop rows where it is null or not after 2000-01-01,
            /// so every returned row has a value.
            /// </summary>
            public DateTime? LicenseExpDate { get; set; }
            /// <summary>
            /// Expiry date minus today in whole days: negative once expired, 0 on the expiry day
            /// itself.
            /// </summary>
            public int DaysRemaining { get; set; }
            /// <summary>
            /// Set only from DaysRemaining by the threshold chain in GetLicenseExpiryReport; the
            /// query never fills it.
            /// </summary>
            public string Status { get; set; } = string.Empty; // EXPIRED, EXPIRING_7, EXPIRING_15, EXPIRING_21, EXPIRING_30, EXPIRING_45, EXPIRING_60, VALID
            public string Suspended { get; set; } = "N";
        }

        /// <summary>
        /// Builds the licence report by querying trucks and/or trailers with SQL-side filters, then
        /// computing status, stats, window, search and sort in memory. assetType is compared
        /// case-sensitively, so a value other than ALL, TRUCK or TRAILER runs neither query and
        /// returns an empty report.
        /// </summary>
        [HttpGet("licenses")]
        public async Task<IActionResult> GetLicenseExpiryReport(
            [FromQuery] string assetType = "ALL", // ALL, TRUCK, TRAILER
            [FromQuery] string window = "ALL", // ALL, EXPIRED, 7_DAYS, 15_DAYS, 21_DAYS, 30_DAYS, 45_DAYS, 60_DAYS, VALID
            [FromQuery] bool includeExpired = false,
            [FromQuery] int? siteCode = null,
            [FromQuery] string? companyCode = null,
            [FromQuery] int? categoryCode = null,
            [FromQuery] string suspended = "N",
            [FromQuery] string search = null)
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                // Server local date with no time part, used as day zero for every row in this
                // request.
                var today = DateTime.Today;

                var result = new List<AssetLicenseExpiryRowDto>();

                // 1. Fetch Trucks
                if (assetType == "ALL" || assetType == "TRUCK")
                {
                    // Fields are trimmed and nulls turned into empty strings so search and sorting
                    // never meet nulls. A null CRNUMBER becomes '999999'; for that value, when no
                    // subgeneralinfo name is found, the name comes from the first companyinfo row
                    // or 'OWN FLEET'. Any other unmatched number shows the raw CRNUMBER as the
                    // name.
                    var truckSql = @"
                        SELECT 
                            'TRUCK' as AssetType,
                            TRIM(t.REGISTRATIONO) as RegistrationNo,
                            COALESCE(TRIM(t.FLEETNO), '') as FleetNo,
                            COALESCE(TRIM(t.MAKE), '') as Make,
                            COALESCE(TRIM(t.model), '') as Model,
                            COALESCE(vc.DESCRIPTION, 'OTHER') as CategoryName,
                            COALESCE(TRIM(t.CRNUMBER), '999999') as CompanyCode,
                            COALESCE(NULLIF(TRIM(sg.CRNAME), ''), CASE WHEN COALESCE(TRIM(t.CRNUMBER), '999999') = '999999' THEN COALESCE((SELECT NULLIF(TRIM(COMPANYNAME), '') FROM companyinfo LIMIT 1), 'OWN FLEET') ELSE t.CRNUMBER END) as CompanyName,
                            COALESCE(st.DESCRIPTION, '') as SiteName,
                            t.COFDATE as LicenseExpDate,
                            COALESCE(t.SUSPENDED, 'N') as Suspended
                        FROM truckinfo t
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(t.CRNUMBER)
                        LEFT JOIN sites st ON st.CODE = t.SITECODE
                        LEFT JOIN vehcategories vc ON vc.CODE = t.CATEGORY
                        WHERE t.REGISTRATIONO IS NOT NULL AND TRIM(t.REGISTRATIONO) != ''
                          AND t.COFDATE IS NOT NULL AND t.COFDATE > '2000-01-01'";
                    // A null, zero or negative code adds no condition, so those values all mean
                    // every site; the same rule holds for the category filter below.
                    if (siteCode.HasValue && siteCode.Value > 0)
                    {
                        truckSql += " AND t.SITECODE = @SiteCode";
                    }
                    // Both sides are trimmed in SQL, so a padded code from the lookup list still
                    // matches.
                    if (!string.IsNullOrWhiteSpace(companyCode) && companyCode != "ALL")
                    {
                        truckSql += " AND TRIM(t.CRNUMBER) = TRIM(@CompanyCode)";
                    }
                    if (categoryCode.HasValue && categoryCode.Value > 0)
                    {
                        truckSql += " AND t.CATEGORY = @CategoryCode";
                    }
                    // Defaults to 'N', which shows only active assets; 'ALL' or blank turns the
                    // filter off. A null SUSPENDED column counts as 'N'.
                    if (!string.IsNullOrWhiteSpace(suspended) && suspended != "ALL")
                    {
                        truckSql += " AND COALESCE(t.SUSPENDED, 'N') = @Suspended";
                    }

                    // All four parameters are always passed; Dapper ignores those the SQL text
                    // does not reference, so conditions can be added or dropped without changing
                    // this call.
                    var trucks = await conn.QueryAsync<AssetLicenseExpiryRowDto>(truckSql, new { SiteCode = siteCode, CompanyCode = companyCode, CategoryCode = categoryCode, Suspended = suspended });
                    result.AddRange(trucks);
                }

                // 2. Fetch Trailers (trailerainfo)
                if (assetType == "ALL" || assetType == "TRAILER")
                {
                    // Mirrors the truck query, but the trailer table uses REGISTRATIONNO and
                    // COMPANY for the registration and owner. With no category match the name
                    // comes from TRAILERPOS: 2 gives 'TRAILER B', anything else, including null,
                    // gives 'TRAILER A'.
                    var trailerSql = @"
                        SELECT 
                            'TRAILER' as AssetType,
                            TRIM(tr.REGISTRATIONNO) as RegistrationNo,
                            COALESCE(TRIM(tr.FLEETNO), '') as FleetNo,
                            COALESCE(TRIM(tr.MAKE), '') as Make,
                            COALESCE(TRIM(tr.model), '') as Model,
                            COALESCE(vc.DESCRIPTION, CASE tr.TRAILERPOS WHEN 2 THEN 'TRAILER B' ELSE 'TRAILER A' END) as CategoryName,
                            COALESCE(TRIM(tr.COMPANY), '999999') as CompanyCode,
                            COALESCE(NULLIF(TRIM(sg.CRNAME), ''), CASE WHEN COALESCE(TRIM(tr.COMPANY), '999999') = '999999' THEN COALESCE((SELECT NULLIF(TRIM(COMPANYNAME), '') FROM companyinfo LIMIT 1), 'OWN FLEET') ELSE tr.COMPANY END) as CompanyName,
                            COALESCE(st.DESCRIPTION, '') as SiteName,
                            tr.COFDATE as LicenseExpDate,
                            COALESCE(tr.SUSPENDED, 'N') as Suspended
                        FROM trailerainfo tr
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(tr.COMPANY)
                        LEFT JOIN sites st ON st.CODE = tr.SITECODE
                        LEFT JOIN vehcategories vc ON vc.CODE = tr.CATEGORY
                        WHERE tr.REGISTRATIONNO IS NOT NULL AND TRIM(tr.REGISTRATIONNO) != ''
                          AND tr.COFDATE IS NOT NULL AND tr.COFDATE > '2000-01-01'";
                    if (siteCode.HasValue && siteCode.Value > 0)
                    {
                        trailerSql += " AND tr.SITECODE = @SiteCode";
                    }
                    if (!string.IsNullOrWhiteSpace(companyCode) && companyCode != "ALL")
                    {
                        trailerSql += " AND TRIM(tr.COMPANY) = TRIM(@CompanyCode)";
                    }
                    if (categoryCode.HasValue && categoryCode.Value > 0)
                    {
                        trailerSql += " AND tr.CATEGORY = @CategoryCode";
                    }
                    if (!string.IsNullOrWhiteSpace(suspended) && suspended != "ALL")
                    {
                        trailerSql += " AND COALESCE(tr.SUSPENDED, 'N') = @Suspended";
                    }

                    var trailers = await conn.QueryAsync<AssetLicenseExpiryRowDto>(trailerSql, new { SiteCode = siteCode, CompanyCode = companyCode, CategoryCode = categoryCode, Suspended = suspended });
                    result.AddRange(trailers);
                }

                // Post-process status and filters
                foreach (var item in result)
                {
                    if (item.LicenseExpDate.HasValue)
                    {
                        // Only the date parts are compared, so the time of day is ignored: an
                        // expiry of the 10th at 23:00 seen on the 3rd gives 7 days.
                        var diffDays = (item.LicenseExpDate.Value.Date - today).Days;
                        item.DaysRemaining = diffDays;

                        // Each threshold is inclusive and checked in rising order, so a row takes
                        // the first band it fits: 7 days is EXPIRING_7, 8 is EXPIRING_15, 60 is
                        // EXPIRING_60 and 61 is VALID.
                        if (diffDays < 0)
                            item.Status = "EXPIRED";
                        else if (diffDays <= 7)
                            item.Status = "EXPIRING_7";
                        else if (diffDays <= 15)
                            item.Status = "EXPIRING_15";
                        else if (diffDays <= 21)
                            item.Status = "EXPIRING_21";
                        else if (diffDays <= 30)
                            item.Status = "EXPIRING_30";
                        else if (diffDays <= 45)
                            item.Status = "EXPIRING_45";
                        else if (diffDays <= 60)
                            item.Status = "EXPIRING_60";
                        else
                            item.Status = "VALID";
                    }
                }

                // Counts are taken before the window and search filters, so they describe every
                // row the SQL filters returned. The InN buckets are cumulative: a row 10 days out
                // adds to In15Days through In60Days but not to In7Days, and expired rows are never
                // in them.
                var stats = new ExpiryStatsCountDto
                {
                    Total = result.Count,
                    Expired = result.Count(x => x.DaysRemaining < 0),
                    In7Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 7),
                    In15Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 15),
                    In21Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 21),
                    In30Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 30),
                    In45Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 45),
                    In60Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 60),
                    Valid = result.Count(x => x.DaysRemaining > 60)
                };

                IEnumerable<AssetLicenseExpiryRowDto> filtered = result;
                // Upper-casing makes window case-insensitive; null, 'ALL' or any unlisted value
                // leaves every row in.
                switch (window?.ToUpperInvariant())
                {
                    case "EXPIRED":
                        filtered = filtered.Where(x => x.DaysRemaining < 0);
                        break;
                    case "7_DAYS":
                        // includeExpired widens each day window down to past dates: with 30_DAYS,
                        // a row at -5 days is kept only when it is true. EXPIRED and VALID ignore
                        // it.
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 7) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 7);
                        break;
                    case "15_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 15) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 15);
                        break;
                    case "21_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 21) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 21);
                        break;
                    case "30_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 30) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 30);
                        break;
                    case "45_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 45) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 45);
                        break;
                    case "60_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 60) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 60);
                        break;
                    case "VALID":
                        filtered = filtered.Where(x => x.DaysRemaining > 60);
                        break;
                }

                // Whitespace-only search is treated as no search.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The term is trimmed and lower-cased once; each field is lower-cased per row,
                    // so matching is a case-insensitive substring test across the listed text
                    // fields.
                    var q = search.Trim().ToLowerInvariant();
                    filtered = filtered.Where(x =>
                        (x.RegistrationNo?.ToLowerInvariant().Contains(q) ?? false) ||
                        (x.FleetNo?.ToLowerInvariant().Contains(q) ?? false) ||
                        (x.Make?.ToLowerInvariant().Contains(q) ?? false) ||
                        (x.Model?.ToLowerInvariant().Contains(q) ?? false) ||
                        ((x.CategoryName?.ToLowerInvariant().Contains(q) ?? false)) ||
                        ((x.CompanyName?.ToLowerInvariant().Contains(q) ?? false)) ||
                        ((x.SiteName?.ToLowerInvariant().Contains(q) ?? false))
                    );
                }

                // Most overdue rows come first; rows with the same day count are ordered by fleet
                // number, with empty fleet numbers first.
                var finalResult = filtered.OrderBy(x => x.DaysRemaining).ThenBy(x => x.FleetNo).ToList();

                // Echoes the requested window and assetType as received, so the client can label
                // the result.
                return Ok(new
                {
                    reportType = "LICENSE_EXPIRY",
                    window = window,
                    assetType = assetType,
                    stats = stats,
                    totalRecords = finalResult.Count,
                    data = finalResult
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to generate asset license expiry report", detail = ex.Message });
            }
        }

        // ==========================================
        // GET PERMIT & INDUCTION EXPIRY REPORT
        // ==========================================
        public class AssetPermitInductionRowDto
        {
            /// <summary>
            /// One row of the permit and induction report: Id is the source row's AUTONO, and it is
            /// unique only within its own DocCategory, since permits and inductions come from
            /// different tables.
            /// </summary>
            public int Id { get; set; }
            public string DocCategory { get; set; } = string.Empty; // PERMIT, INDUCTION
            public string DocDescription { get; set; } = string.Empty; // Permit Type description or Induction name
            public string RegistrationNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string AssetType { get; set; } = string.Empty; // TRUCK, TRAILER
            public string CompanyName { get; set; } = string.Empty;
            public DateTime? IssueDate { get; set; }
            public DateTime? ExpDate { get; set; }
            public int DaysRemaining { get; set; }
            public string Status { get; set; } = string.Empty;
            /// <summary>
            /// Permit rows always carry 'Y' for Approved and Completed; only induction rows read
            /// real values, with null read as 'N'.
            /// </summary>
            public string Approved { get; set; } = string.Empty;
            public string Completed { get; set; } = string.Empty;
        }

        /// <summary>
        /// Builds the combined permit and induction report the same way as the licence report, but
        /// with asset type filtering done in C# after the queries. docCategory is compared
        /// case-sensitively, so an unlisted value runs neither query.
        /// </summary>
        [HttpGet("permits-inductions")]
        public async Task<IActionResult> GetPermitInductionExpiryReport(
            [FromQuery] string docCategory = "ALL", // ALL, PERMIT, INDUCTION
            [FromQuery] string assetType = "ALL", // ALL, TRUCK, TRAILER
            [FromQuery] string window = "ALL", // ALL, EXPIRED, 7_DAYS, 15_DAYS, 21_DAYS, 30_DAYS, 45_DAYS, 60_DAYS, VALID
            [FromQuery] bool includeExpired = false,
            [FromQuery] int? permitCode = null,
            [FromQuery] string search = null)
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                var today = DateTime.Today;

                var result = new List<AssetPermitInductionRowDto>();

                // 1. Fetch Cross-Border / Provincial Permits (permitexpdates)
                if (docCategory == "ALL" || docCategory == "PERMIT")
                {
                    // A permit row holds only a registration, so its fleet number, asset type and
                    // company are looked up by matching that registration, trimmed and
                    // upper-cased, against both the truck and trailer tables. A truck match wins
                    // over a trailer match; with neither the row is 'UNKNOWN' and its company
                    // falls back to the companyinfo name or 'OWN FLEET'.
                    var permitSql = @"
                        SELECT 
                            p.AUTONO as Id,
                            'PERMIT' as DocCategory,
                            COALESCE(pt.DESCRIPTION, 'CROSS BORDER / PROVINCIAL PERMIT') as DocDescription,
                            TRIM(p.REGNO) as RegistrationNo,
                            COALESCE(TRIM(t.FLEETNO), TRIM(tr.FLEETNO), '') as FleetNo,
                            CASE 
                                WHEN t.REGISTRATIONO IS NOT NULL THEN 'TRUCK'
                                WHEN tr.REGISTRATIONNO IS NOT NULL THEN 'TRAILER'
                                ELSE 'UNKNOWN'
                            END as AssetType,
                            COALESCE(NULLIF(TRIM(sg.CRNAME), ''), NULLIF(TRIM(sg2.CRNAME), ''), COALESCE((SELECT NULLIF(TRIM(COMPANYNAME), '') FROM companyinfo LIMIT 1), 'OWN FLEET')) as CompanyName,
                            p.APPLYDATE as IssueDate,
                            p.EXPDATE as ExpDate,
                            'Y' as Approved,
                            'Y' as Completed
                        FROM permitexpdates p
                        LEFT JOIN permittypes pt ON pt.CODE = p.CODE
                        LEFT JOIN truckinfo t ON UPPER(TRIM(t.REGISTRATIONO)) = UPPER(TRIM(p.REGNO))
                        LEFT JOIN trailerainfo tr ON UPPER(TRIM(tr.REGISTRATIONNO)) = UPPER(TRIM(p.REGNO))
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(t.CRNUMBER)
                        LEFT JOIN subgeneralinfo sg2 ON TRIM(sg2.CRNUMBER) = TRIM(tr.COMPANY)
                        WHERE p.EXPDATE IS NOT NULL AND p.EXPDATE > '2000-01-01'";
                    
                    // Only permits are narrowed by permitCode; a null, zero or negative code keeps
                    // every permit type, and induction rows ignore it.
                    if (permitCode.HasValue && permitCode.Value > 0)
                    {
                        permitSql += " AND p.CODE = @PermitCode";
                    }

                    var permits = await conn.QueryAsync<AssetPermitInductionRowDto>(permitSql, new { PermitCode = permitCode });
                    result.AddRange(permits);
                }

                // 2. Fetch Mine / Site Inductions (vehicleinductions)
                if (docCategory == "ALL" || docCategory == "INDUCTION")
                {
                    // Every induction row is labelled 'TRUCK', so asking for TRAILER removes all
                    // inductions. The company join matches the induction's CRNAME column against
                    // CRNUMBER in subgeneralinfo.
                    var indSql = @"
                        SELECT 
                            vi.AUTONO as Id,
                            'INDUCTION' as DocCategory,
                            COALESCE(ind.DESCRIPTION, 'MINE / SITE INDUCTION') as DocDescription,
                            TRIM(vi.REGISTRATIONNO) as RegistrationNo,
                            COALESCE(TRIM(vi.FLEETNO), '') as FleetNo,
                            'TRUCK' as AssetType,
                            COALESCE(NULLIF(TRIM(sg.CRNAME), ''), COALESCE((SELECT NULLIF(TRIM(COMPANYNAME), '') FROM companyinfo LIMIT 1), 'OWN FLEET')) as CompanyName,
                            vi.INDUCTIONDATE as IssueDate,
                            vi.EXPDATE as ExpDate,
                            COALESCE(vi.APPROVED, 'N') as Approved,
                            COALESCE(vi.COMPLETED, 'N') as Completed
                        FROM vehicleinductions vi
                        LEFT JOIN inductions ind ON ind.AUTONO = vi.DSICNO
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(vi.CRNAME)
                        WHERE vi.EXPDATE IS NOT NULL AND vi.EXPDATE > '2000-01-01'";

                    var inductions = await conn.QueryAsync<AssetPermitInductionRowDto>(indSql);
                    result.AddRange(inductions);
                }

                // Filter by assetType
                if (assetType == "TRUCK")
                {
                    // Runs before the stats, so the counts reflect the asset type filter.
                    // 'UNKNOWN' permit rows are kept only when assetType is ALL or any other
                    // unlisted value, since only TRUCK and TRAILER filter.
                    result = result.Where(x => x.AssetType == "TRUCK").ToList();
                }
                else if (assetType == "TRAILER")
                {
                    result = result.Where(x => x.AssetType == "TRAILER").ToList();
                }

                // Post-process days remaining & status
                foreach (var item in result)
                {
                    if (item.ExpDate.HasValue)
                    {
                        // Same date-only arithmetic and threshold bands as the licence report, so
                        // both reports agree on what each status means.
                        var diffDays = (item.ExpDate.Value.Date - today).Days;
                        item.DaysRemaining = diffDays;

                        if (diffDays < 0)
                            item.Status = "EXPIRED";
                        else if (diffDays <= 7)
                            item.Status = "EXPIRING_7";
                        else if (diffDays <= 15)
                            item.Status = "EXPIRING_15";
                        else if (diffDays <= 21)
                            item.Status = "EXPIRING_21";
                        else if (diffDays <= 30)
                            item.Status = "EXPIRING_30";
                        else if (diffDays <= 45)
                            item.Status = "EXPIRING_45";
                        else if (diffDays <= 60)
                            item.Status = "EXPIRING_60";
                        else
                            item.Status = "VALID";
                    }
                }

                // Counted after the asset type filter but before window and search, with the same
                // cumulative buckets as the licence report.
                var stats = new ExpiryStatsCountDto
                {
                    Total = result.Count,
                    Expired = result.Count(x => x.DaysRemaining < 0),
                    In7Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 7),
                    In15Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 15),
                    In21Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 21),
                    In30Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 30),
                    In45Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 45),
                    In60Days = result.Count(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 60),
                    Valid = result.Count(x => x.DaysRemaining > 60)
                };

                IEnumerable<AssetPermitInductionRowDto> filtered = result;
                switch (window?.ToUpperInvariant())
                {
                    case "EXPIRED":
                        filtered = filtered.Where(x => x.DaysRemaining < 0);
                        break;
                    case "7_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 7) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 7);
                        break;
                    case "15_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 15) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 15);
                        break;
                    case "21_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 21) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 21);
                        break;
                    case "30_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 30) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 30);
                        break;
                    case "45_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 45) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 45);
                        break;
                    case "60_DAYS":
                        filtered = includeExpired ? filtered.Where(x => x.DaysRemaining <= 60) : filtered.Where(x => x.DaysRemaining >= 0 && x.DaysRemaining <= 60);
                        break;
                    case "VALID":
                        filtered = filtered.Where(x => x.DaysRemaining > 60);
                        break;
                }

                if (!string.IsNullOrWhiteSpace(search))
                {
                    var q = search.Trim().ToLowerInvariant();
                    filtered = filtered.Where(x =>
                        (x.RegistrationNo?.ToLowerInvariant().Contains(q) ?? false) ||
                        (x.FleetNo?.ToLowerInvariant().Contains(q) ?? false) ||
                        (x.DocDescription?.ToLowerInvariant().Contains(q) ?? false) ||
                        (x.DocCategory?.ToLowerInvariant().Contains(q) ?? false) ||
                        ((x.CompanyName?.ToLowerInvariant().Contains(q) ?? false))
                    );
                }

                // Ties on days remaining are ordered by registration here, not by fleet number,
                // since permit rows may have no fleet number.
                var finalResult = filtered.OrderBy(x => x.DaysRemaining).ThenBy(x => x.RegistrationNo).ToList();

                return Ok(new
                {
                    reportType = "PERMITS_INDUCTIONS_EXPIRY",
                    docCategory = docCategory,
                    window = window,
                    assetType = assetType,
                    stats = stats,
                    totalRecords = finalResult.Count,
                    data = finalResult
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to generate asset permit / induction expiry report", detail = ex.Message });
            }
        }

        // ==========================================
        // GET GLOBAL EXPIRY SUMMARY STATS BUCKETS
        // ==========================================
        public class ExpiryStatsCountDto
        {
            /// <summary>
            /// Bucket counts shared by all three report endpoints. In7Days through In60Days
            /// overlap, each covering 0 to N days inclusive, so they must not be summed; Total
            /// counts every row, expired included.
            /// </summary>
            public int Total { get; set; }
            public int Expired { get; set; }
            public int In7Days { get; set; }
            public int In15Days { get; set; }
            public int In21Days { get; set; }
            public int In30Days { get; set; }
            public int In45Days { get; set; }
            public int In60Days { get; set; }
            public int Valid { get; set; }
        }

        public class AssetExpiryReportStatsDto
        {
            /// <summary>
            /// Both parts start as empty counts, so the response always holds two objects even
            /// before the queries fill them.
            /// </summary>
            public ExpiryStatsCountDto Licenses { get; set; } = new ExpiryStatsCountDto();
            public ExpiryStatsCountDto PermitsInductions { get; set; } = new ExpiryStatsCountDto();
        }

        /// <summary>
        /// Returns only counts, worked out fully in SQL over every truck, trailer, permit and
        /// induction row with a usable date. The site, company, category, suspended and asset type
        /// filters of the row reports do not apply here, so these totals can be larger than the
        /// stats those reports return.
        /// </summary>
        [HttpGet("stats")]
        public async Task<IActionResult> GetGlobalExpiryStats()
        {
            try
            {
                // Today is passed as a parameter, so the day-zero boundary comes from the
                // application server's clock, as in the row reports.
                using var conn = _dbConnectionFactory.CreateConnection();
                var today = DateTime.Today;

                // License Stats
                var licSql = @"
                    SELECT 
                        SUM(CASE WHEN COFDATE < @Today THEN 1 ELSE 0 END) as Expired,
                        SUM(CASE WHEN DATEDIFF(COFDATE, @Today) BETWEEN 0 AND 7 THEN 1 ELSE 0 END) as In7Days,
                        SUM(CASE WHEN DATEDIFF(COFDATE, @Today) BETWEEN 0 AND 15 THEN 1 ELSE 0 END) as In15Days,
                        SUM(CASE WHEN DATEDIFF(COFDATE, @Today) BETWEEN 0 AND 21 THEN 1 ELSE 0 END) as In21Days,
                        SUM(CASE WHEN DATEDIFF(COFDATE, @Today) BETWEEN 0 AND 30 THEN 1 ELSE 0 END) as In30Days,
                        SUM(CASE WHEN DATEDIFF(COFDATE, @Today) BETWEEN 0 AND 45 THEN 1 ELSE 0 END) as In45Days,
                        SUM(CASE WHEN DATEDIFF(COFDATE, @Today) BETWEEN 0 AND 60 THEN 1 ELSE 0 END) as In60Days,
                        SUM(CASE WHEN DATEDIFF(COFDATE, @Today) > 60 THEN 1 ELSE 0 END) as Valid,
                        COUNT(*) as Total
                    FROM (
                        SELECT COFDATE FROM truckinfo WHERE REGISTRATIONO IS NOT NULL AND TRIM(REGISTRATIONO) != '' AND COFDATE IS NOT NULL AND COFDATE > '2000-01-01'
                        UNION ALL
                        SELECT COFDATE FROM trailerainfo WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != '' AND COFDATE IS NOT NULL AND COFDATE > '2000-01-01'
                    ) combined";
                
                // DATEDIFF returns the expiry date minus today in days, so tomorrow gives 1 and
                // falls in In7Days through In60Days, matching the C# bands. UNION ALL keeps a
                // truck and a trailer with the same date as two rows. A null result is replaced
                // with zero counts.
                var licStats = await conn.QueryFirstOrDefaultAsync<ExpiryStatsCountDto>(licSql, new { Today = today }) ?? new ExpiryStatsCountDto();

                // Permit & Induction Stats
                var piSql = @"
                    SELECT 
                        SUM(CASE WHEN EXPDATE < @Today THEN 1 ELSE 0 END) as Expired,
                        SUM(CASE WHEN DATEDIFF(EXPDATE, @Today) BETWEEN 0 AND 7 THEN 1 ELSE 0 END) as In7Days,
                        SUM(CASE WHEN DATEDIFF(EXPDATE, @Today) BETWEEN 0 AND 15 THEN 1 ELSE 0 END) as In15Days,
                        SUM(CASE WHEN DATEDIFF(EXPDATE, @Today) BETWEEN 0 AND 21 THEN 1 ELSE 0 END) as In21Days,
                        SUM(CASE WHEN DATEDIFF(EXPDATE, @Today) BETWEEN 0 AND 30 THEN 1 ELSE 0 END) as In30Days,
                        SUM(CASE WHEN DATEDIFF(EXPDATE, @Today) BETWEEN 0 AND 45 THEN 1 ELSE 0 END) as In45Days,
                        SUM(CASE WHEN DATEDIFF(EXPDATE, @Today) BETWEEN 0 AND 60 THEN 1 ELSE 0 END) as In60Days,
                        SUM(CASE WHEN DATEDIFF(EXPDATE, @Today) > 60 THEN 1 ELSE 0 END) as Valid,
                        COUNT(*) as Total
                    FROM (
                        SELECT EXPDATE FROM permitexpdates WHERE EXPDATE IS NOT NULL AND EXPDATE > '2000-01-01'
                        UNION ALL
                        SELECT EXPDATE FROM vehicleinductions WHERE EXPDATE IS NOT NULL AND EXPDATE > '2000-01-01'
                    ) combined";
                
                // Permits and inductions are counted without looking up their asset, so permits
                // for unmatched registrations are still included.
                var piStats = await conn.QueryFirstOrDefaultAsync<ExpiryStatsCountDto>(piSql, new { Today = today }) ?? new ExpiryStatsCountDto();

                return Ok(new AssetExpiryReportStatsDto
                {
                    Licenses = licStats,
                    PermitsInductions = piStats
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to calculate global expiry stats", detail = ex.Message });
            }
        }
    }
}
