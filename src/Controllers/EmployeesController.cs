/*
 * Serves the HTTP API for employee (driver) records: a filtered, paged list, the lookup lists the
 * edit screens need, create and partial update of the drivers row, and list/add/edit/delete
 * endpoints for each employee's additional types, sites, licence/PDP, chronic-condition,
 * induction, medical and training history, planner bookings, scanned documents and SMS log, plus
 * upkeep of several lookup tables. Every action opens its own connection from the injected factory
 * and runs MySQL-style SQL through Dapper, with user values bound as named parameters. Licence/PDP
 * and medical writes also copy expiry fields onto the drivers row, so list queries can show them
 * without extra joins. Renaming an employee code rewrites that code in every dependent table
 * inside one transaction and records the old/new pair in empcodetracking. Create, update, code
 * change and document delete are reported to the audit service, and uploaded files go both into
 * scancsdrivers and into the document storage service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Routes resolve under api/employees. With [ApiController], ASP.NET Core infers where each
    /// parameter binds from (route, query, body or form) and returns 400 on its own when model
    /// binding fails, before the action body runs.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class EmployeesController : ControllerBase
    {
        /// <summary>
        /// Source of the connection each action uses. Every action declares it with using, so it is
        /// disposed when the action returns and no connection is shared between requests or
        /// actions.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// Receives audit entries for driver create, update, code change and scanned-document
        /// delete. The create and update calls are wrapped so a logging failure cannot turn a
        /// stored change into an error response.
        /// </summary>
        private readonly Services.IAuditService _auditService;
        /// <summary>
        /// Holds scanned-document file content outside the database, addressed by the scancsdrivers
        /// AUTONO, the employee code and the file name. Upload, download and delete of documents
        /// all pass through it.
        /// </summary>
        private readonly Services.IDriverDocumentStorageService _driverDocStorage;

        /// <summary>
        /// All three dependencies come from ASP.NET Core dependency injection and are stored as
        /// given; the controller never replaces them afterwards.
        /// </summary>
        public EmployeesController(DbConnectionFactory dbConnectionFactory, Services.IAuditService auditService, Services.IDriverDocumentStorageService driverDocStorage)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _driverDocStorage = driverDocStorage;
        }

        // GET /api/employees — list paginated employees (drivers table)
        [HttpGet]
        public async Task<IActionResult> GetEmployees(
            [FromQuery] string? search = null,
            [FromQuery] string? employeeNo = null,
            [FromQuery] string? employeeName = null,
            [FromQuery] string? employeeId = null,
            [FromQuery] string? company = null,
            [FromQuery] string? site = null,
            [FromQuery] string? status = null, // 'ALL', 'ACTIVE', 'SUSPENDED'
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 25,
            [FromQuery] string sortBy = "DRIVERNO",
            [FromQuery] string sortDirection = "ASC")
        {
            // Out-of-range paging is corrected instead of rejected: a page of 0 or below becomes
            // 1, and a pageSize below 1 or above 500 falls back to the default 25 rather than
            // being clamped to 500. So pageSize=1000 returns 25 rows per page.
            if (page < 1) page = 1;
            if (pageSize < 1 || pageSize > 500) pageSize = 25;

            // Number of rows to skip before the requested page. For page 3 with pageSize 25 the
            // offset is 50, so the query returns matches 51 to 75.
            int offset = (page - 1) * pageSize;

            // One connection serves both the count query and the page query below.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Each supplied criterion adds one SQL fragment to filters and its values to
            // parameters. Fragments are later joined with AND, so a row must satisfy every
            // criterion given; criteria left empty add nothing.
            var filters = new List<string>();
            var parameters = new DynamicParameters();

            // Free-text search looks for the term anywhere in ten columns spread over drivers,
            // subgeneralinfo (sg) and sites (s): number, three name columns, ID, passport, company
            // number, both company names and site description. search=12 therefore also finds a
            // driver whose site description contains 12.
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The term is trimmed and wrapped in % for a contains match; it reaches the
                // database only as the @Search parameter, never inside the SQL text.
                var wildcard = $"%{search.Trim()}%";
                filters.Add(@"
                    (d.DRIVERNO LIKE @Search 
                     OR d.FULLNAMES LIKE @Search 
                     OR d.DRIVERNAMES LIKE @Search 
                     OR d.DRIVERSURENAME LIKE @Search 
                     OR d.DRIVERID LIKE @Search 
                     OR d.DRIVERPASSPORT LIKE @Search 
                     OR d.CRNUMBER LIKE @Search 
                     OR d.CRNAME LIKE @Search 
                     OR sg.CRNAME LIKE @Search 
                     OR s.DESCRIPTION LIKE @Search)");
                parameters.Add("Search", wildcard);
            }

            // The field filters below are independent of search and of each other; with search=ann
            // and employeeNo=7 a row must match both.
            if (!string.IsNullOrWhiteSpace(employeeNo))
            {
                filters.Add("d.DRIVERNO LIKE @EmployeeNo");
                parameters.Add("EmployeeNo", $"%{employeeNo.Trim()}%");
            }

            // A name matches if any of the three name columns contains the text, so a surname
            // typed here finds the row even when FULLNAMES is blank.
            if (!string.IsNullOrWhiteSpace(employeeName))
            {
                filters.Add("(d.FULLNAMES LIKE @EmployeeName OR d.DRIVERNAMES LIKE @EmployeeName OR d.DRIVERSURENAME LIKE @EmployeeName)");
                parameters.Add("EmployeeName", $"%{employeeName.Trim()}%");
            }

            // One value is tried against both the ID number and the passport column, so foreign
            // and local identity numbers share one filter box.
            if (!string.IsNullOrWhiteSpace(employeeId))
            {
                filters.Add("(d.DRIVERID LIKE @EmployeeId OR d.DRIVERPASSPORT LIKE @EmployeeId)");
                parameters.Add("EmployeeId", $"%{employeeId.Trim()}%");
            }

            // Company accepts either an exact company number or part of a company name from either
            // drivers.CRNAME or subgeneralinfo. company=1001 matches CRNUMBER 1001 exactly, or any
            // company name containing 1001.
            if (!string.IsNullOrWhiteSpace(company))
            {
                filters.Add("(d.CRNUMBER = @Company OR d.CRNAME LIKE @CompanyPattern OR sg.CRNAME LIKE @CompanyPattern)");
                // Two parameters are needed because the number is compared exactly while the name
                // is compared with LIKE.
                parameters.Add("Company", company.Trim());
                parameters.Add("CompanyPattern", $"%{company.Trim()}%");
            }

            // A numeric site value is tried both as the site code and as description text;
            // non-numeric text searches only the description. site=4 matches SITECODE 4 or any
            // site description containing 4.
            if (!string.IsNullOrWhiteSpace(site))
            {
                // int.TryParse accepts leading and trailing spaces, so ' 4 ' still takes the
                // numeric branch.
                if (int.TryParse(site, out int siteCode))
                {
                    filters.Add("(d.SITECODE = @SiteCode OR s.DESCRIPTION LIKE @SitePattern)");
                    parameters.Add("SiteCode", siteCode);
                    parameters.Add("SitePattern", $"%{site.Trim()}%");
                }
                else
                {
                    // The text branch only adds SitePattern, so SiteCode is never bound when it is
                    // not referenced.
                    filters.Add("s.DESCRIPTION LIKE @SitePattern");
                    parameters.Add("SitePattern", $"%{site.Trim()}%");
                }
            }

            // Status is compared case-insensitively. ALL, an empty value or any unrecognised word
            // adds no filter, so status=foo returns employees of every status.
            if (!string.IsNullOrWhiteSpace(status) && status.ToUpper() != "ALL")
            {
                if (status.ToUpper() == "ACTIVE")
                {
                    // Rows with N, NULL or an empty flag all count as active, matching the
                    // COALESCE(DRIVERSUSPENDED, 'N') used when the flag is returned in the data
                    // query.
                    filters.Add("(d.DRIVERSUSPENDED = 'N' OR d.DRIVERSUSPENDED IS NULL OR d.DRIVERSUSPENDED = '')");
                }
                else if (status.ToUpper() == "SUSPENDED")
                {
                    // Only an explicit Y counts as suspended; any other stored value appears in
                    // neither the ACTIVE nor the SUSPENDED list.
                    filters.Add("d.DRIVERSUSPENDED = 'Y'");
                }
            }

            // With no filters the clause is empty, and both the count and the page query run over
            // all drivers.
            string whereClause = filters.Count > 0 ? "WHERE " + string.Join(" AND ", filters) : "";

            // Safe sorting
            string cleanSortBy = (sortBy?.ToUpper()) switch
            {
                "EMPLOYEENO" or "DRIVERNO" => "d.DRIVERNO",
                "EMPLOYEENAME" or "FULLNAMES" or "NAME" => "d.FULLNAMES",
                "EMPLOYEEID" or "DRIVERID" or "ID" => "d.DRIVERID",
                "COMPANY" or "COMPANYNAME" or "CRNAME" => "CompanyName",
                "SITENAME" or "SITE" => "SiteName",
                "DRIVERCELL" or "CELL" => "d.DRIVERCELL",
                "LICENSE" or "DRIVERLICENSE" => "d.DRIVERLICENSE",
                "LICENSEEXP" or "DRIVERLICENSEEXPDATE" => "d.DRIVERLICENSEEXPDATE",
                "PDPEXP" or "DRIVERPDPEXPDATE" => "d.DRIVERPDPEXPDATE",
                "SUSPENDED" or "STATUS" or "DRIVERSUSPENDED" => "d.DRIVERSUSPENDED",
                _ => "d.DRIVERNO"
            };

            // Only DESC (in any case) gives descending order; anything else, including null, gives
            // ASC. Column and direction come from fixed strings because ORDER BY targets cannot be
            // sent as parameters; an unknown sortBy falls back to d.DRIVERNO, and CompanyName and
            // SiteName refer to aliases of the data query's select list, which MySQL allows in
            // ORDER BY.
            string cleanDirection = sortDirection?.ToUpper() == "DESC" ? "DESC" : "ASC";

            // Total count query
            var countSql = $@"
                SELECT COUNT(*) 
                FROM drivers d
                LEFT JOIN sites s ON d.SITECODE = s.CODE
                LEFT JOIN subgeneralinfo sg ON d.CRNUMBER = sg.CRNUMBER
                {whereClause}";

            // The count keeps only the joins the WHERE fragments can reference (sites and
            // subgeneralinfo); dropping either would break the search, company or site filters. It
            // runs before Limit and Offset are added, so it counts every matching row, not only
            // the page.
            int totalRecords = await connection.ExecuteScalarAsync<int>(countSql, parameters);

            // Main data query
            var dataSql = $@"
                SELECT 
                    d.DRIVERNO,
                    d.DRIVERSURENAME,
                    d.DRIVERNAMES,
                    COALESCE(NULLIF(d.FULLNAMES, ''), CONCAT(d.DRIVERNAMES, ' ', d.DRIVERSURENAME)) AS FULLNAMES,
                    d.INITIALS,
                    d.DRIVERID,
                    d.DRIVERPASSPORT,
                    d.DRIVERPASSPORTEXPDATE,
                    d.DRIVERWORKSPERMIT,
                    d.DRIVERWORKSPERMITEXPDATE,
                    d.DRIVERCELL,
                    d.CRNUMBER,
                    d.CRNAME,
                    COALESCE(sg.CRNAME, NULLIF(d.CRNAME, ''), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) AS CompanyName,
                    d.SITECODE,
                    COALESCE(s.DESCRIPTION, '') AS SiteName,
                    d.SHIFTS,
                    COALESCE(es.DESCRIPTION, '') AS ShiftName,
                    d.DRIVERLICENSE,
                    d.LICENSECODE,
                    d.DRIVERLICENSEEXPDATE,
                    d.DRIVERPDPEXPDATE,
                    d.DRIVERMEDICALEXPDATE,
                    COALESCE(d.DRIVERSUSPENDED, 'N') AS DRIVERSUSPENDED,
                    d.DATEOFBIRTH,
                    d.SEX,
                    d.ETHNIC,
                    d.EMPLOYEETYPE,
                    COALESCE(et.DESCRIPTION, '') AS EmployeeTypeName,
                    d.startdate,
                    d.leavingdate,
                    d.reasonforleaving,
                    d.regno,
                    d.sapnumber,
                    d.selfonebudget,
                    d.kilosbudget,
                    d.foreman,
                    d.ANGLONO,
                    d.PAYRATE,
                    d.SUBSISTENCEALLOWANCE,
                    d.COMPANYCONTRIBUTION,
                    d.HOURLYRATE,
                    d.demeritpoints
                FROM drivers d
                LEFT JOIN sites s ON d.SITECODE = s.CODE
                LEFT JOIN employeeshifts es ON d.SHIFTS = es.AUTONO
                LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                LEFT JOIN subgeneralinfo sg ON d.CRNUMBER = sg.CRNUMBER
                {whereClause}
                ORDER BY {cleanSortBy} {cleanDirection}
                LIMIT @Limit OFFSET @Offset";

            // Limit and Offset are added after the count ran, so the shared parameter object
            // carries them only into the data query.
            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", offset);

            // Columns map onto DriverEmployee by name. FULLNAMES falls back to first names plus
            // surname when stored blank; CompanyName prefers the subgeneralinfo name, then a
            // non-empty drivers.CRNAME, then for number 999999 the trimmed companyinfo name or
            // 'Own Fleet', and otherwise the number itself; a NULL DRIVERSUSPENDED is returned as
            // N.
            var data = await connection.QueryAsync<DriverEmployee>(dataSql, parameters);

            // totalPages rounds up: 51 matches at pageSize 25 gives 3 pages, and 0 matches gives 0
            // pages. page and pageSize echo the corrected values, not the raw query string.
            return Ok(new
            {
                totalRecords,
                page,
                pageSize,
                totalPages = (int)Math.Ceiling((double)totalRecords / pageSize),
                data
            });
        }

        // GET /api/employees/lookups — load lookup data for dropdowns
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // Builds everything the employee edit form needs in one response. All queries share
            // this connection; an empty table yields an empty list rather than an error.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Sites include suspended ones together with their flag, whereas the induction,
            // training and medical lists below drop suspended rows in SQL.
            var sitesSql = "SELECT CODE AS Code, DESCRIPTION AS Description, SUSPENDED AS Suspended FROM sites ORDER BY DESCRIPTION";
            // Shifts are ordered by their number instead of by description.
            var shiftsSql = "SELECT AUTONO AS Code, DESCRIPTION AS Description FROM employeeshifts ORDER BY AUTONO";
            var employeeTypesSql = "SELECT CODE AS Code, DESCRIPTION AS Description FROM employeetypes ORDER BY DESCRIPTION";
            // Vehicles and foremen are not read from tables of their own but collected as distinct
            // non-blank values already entered on drivers rows, so a new value appears here only
            // after some employee has been saved with it.
            var vehiclesSql = "SELECT DISTINCT regno AS RegNo FROM drivers WHERE regno IS NOT NULL AND regno != '' ORDER BY regno";
            var foremenSql = "SELECT DISTINCT foreman AS Name FROM drivers WHERE foreman IS NOT NULL AND foreman != '' ORDER BY foreman";
            // The UNION adds a synthetic company with number 999999, named from the trimmed
            // companyinfo name (or 'Own Company') plus ' (Own Fleet)'. It matches the number
            // CreateEmployee assigns when none is sent. UNION also removes duplicate number/name
            // pairs, and the final ORDER BY sorts both parts by name.
            var companiesSql = @"
                SELECT DISTINCT 
                    CRNUMBER AS CrNumber, 
                    CRNAME AS CompanyName 
                FROM subgeneralinfo 
                WHERE CRNUMBER IS NOT NULL AND CRNUMBER != '' 
                UNION 
                SELECT '999999' AS CrNumber, CONCAT(COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Company'), ' (Own Fleet)') AS CompanyName
                ORDER BY CompanyName";
            // Ethnic groups are ordered by number, like shifts.
            var ethnicSql = "SELECT AUTONO AS Code, DESCRIPTION AS Description FROM ethnic ORDER BY AUTONO";
            // Intervals and IntervalType are passed through unchanged; nothing in this controller
            // derives dates from them.
            var medicalConditionsSql = "SELECT AUTONO AS Code, DESCRIPTION AS Description, INTERVALS AS Intervals, INTERVALTYPE AS IntervalType FROM medicalconditions ORDER BY DESCRIPTION";
            // NULL, empty and N all count as not suspended, the same rule used for the ACTIVE
            // employee filter.
            var inductionsSql = "SELECT AUTONO AS Code, DESCRIPTION AS Description FROM inductions WHERE (SUSPENDED = 'N' OR SUSPENDED IS NULL OR SUSPENDED = '') ORDER BY DESCRIPTION";
            var trainingsSql = "SELECT AUTONO AS Code, DESCRIPTION AS Description FROM drivertraining WHERE (SUSPENDED = 'N' OR SUSPENDED IS NULL OR SUSPENDED = '') ORDER BY DESCRIPTION";
            // MANDITORY is read from the column spelled that way and returned as Mandatory; NULL
            // flags become N.
            var medicalsSql = "SELECT CODE AS Code, DESCRIPTION AS Description, COALESCE(SUSPENDED, 'N') AS Suspended, COALESCE(MANDITORY, 'N') AS Mandatory FROM medicals WHERE (SUSPENDED = 'N' OR SUSPENDED IS NULL OR SUSPENDED = '') ORDER BY DESCRIPTION";
            // Finance settings come from the first companyinfo row only; QueryFirstOrDefault makes
            // finSettings null when that table has no rows.
            var finSettingsSql = "SELECT USEFINLINKSYSTEM AS UseFinLinkSystem, FINLINKSYSTEM AS FinLinkSystem, FIN1NAME AS Fin1Name, FIN2NAME AS Fin2Name FROM companyinfo LIMIT 1";

            // The queries are awaited one after another because they share a single connection.
            var sites = await connection.QueryAsync<dynamic>(sitesSql);
            var shifts = await connection.QueryAsync<dynamic>(shiftsSql);
            var employeeTypes = await connection.QueryAsync<dynamic>(employeeTypesSql);
            var vehicles = await connection.QueryAsync<dynamic>(vehiclesSql);
            var foremen = await connection.QueryAsync<dynamic>(foremenSql);
            var companies = await connection.QueryAsync<dynamic>(companiesSql);
            var ethnic = await connection.QueryAsync<dynamic>(ethnicSql);
            var medicalConditions = await connection.QueryAsync<dynamic>(medicalConditionsSql);
            var inductions = await connection.QueryAsync<dynamic>(inductionsSql);
            var trainings = await connection.QueryAsync<dynamic>(trainingsSql);
            var medicals = await connection.QueryAsync<dynamic>(medicalsSql);
            var finSettings = await connection.QueryFirstOrDefaultAsync<dynamic>(finSettingsSql);

            // Column names of drivers, drivermedicals and medicals in the current schema
            // (DATABASE()) are returned as plain string lists, so callers can see which optional
            // columns this database actually has.
            var driverColsSql = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'drivers'";
            var driverCols = await connection.QueryAsync<string>(driverColsSql);

            var driverMedicalColsSql = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'drivermedicals'";
            var driverMedicalCols = await connection.QueryAsync<string>(driverMedicalColsSql);

            var medicalsColsSql = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'medicals'";
            var medicalsCols = await connection.QueryAsync<string>(medicalsColsSql);

            return Ok(new
            {
                sites,
                shifts,
                employeeTypes,
                vehicles,
                foremen,
                companies,
                ethnic,
                medicalConditions,
                inductions,
                medicals,
                trainings,
                finSettings,
                driverCols,
                driverMedicalCols,
                medicalsCols
            });
        }

        // GET /api/employees/{driverNo} — get specific employee details
        [HttpGet("{driverNo}")]
        public async Task<IActionResult> GetByDriverNo(string driverNo)
        {
            // Whitespace-only numbers are rejected. The route value is trimmed before the exact
            // match, so ' 105 ' finds employee 105.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // d.* returns every drivers column, and the four display names are added with the same
            // fallbacks as the list query. Columns without a matching DriverEmployee property are
            // ignored by Dapper.
            var sql = @"
                SELECT 
                    d.*,
                    COALESCE(sg.CRNAME, NULLIF(d.CRNAME, ''), CASE WHEN d.CRNUMBER = '999999' THEN COALESCE((SELECT NULLIF(TRIM(companyname), '') FROM companyinfo LIMIT 1), 'Own Fleet') ELSE d.CRNUMBER END) AS CompanyName,
                    COALESCE(s.DESCRIPTION, '') AS SiteName,
                    COALESCE(es.DESCRIPTION, '') AS ShiftName,
                    COALESCE(et.DESCRIPTION, '') AS EmployeeTypeName
                FROM drivers d
                LEFT JOIN sites s ON d.SITECODE = s.CODE
                LEFT JOIN employeeshifts es ON d.SHIFTS = es.AUTONO
                LEFT JOIN employeetypes et ON d.EMPLOYEETYPE = et.CODE
                LEFT JOIN subgeneralinfo sg ON d.CRNUMBER = sg.CRNUMBER
                WHERE d.DRIVERNO = @DriverNo";

            // QueryFirstOrDefault returns null when no row matches, which becomes the 404 below.
            var driver = await connection.QueryFirstOrDefaultAsync<DriverEmployee>(sql, new { DriverNo = driverNo.Trim() });

            if (driver == null)
                return NotFound(new { error = "Employee / Driver not found" });

            return Ok(driver);
        }

        // POST /api/employees — add new employee
        [HttpPost]
        public async Task<IActionResult> CreateEmployee([FromBody] DriverEmployee request)
        {
            // The employee number is the only required field; every other value is derived or
            // defaulted below.
            if (request == null || string.IsNullOrWhiteSpace(request.DRIVERNO))
                return BadRequest(new { error = "Driver / Employee Number is required" });

            var driverNo = request.DRIVERNO.Trim();

            using var connection = _dbConnectionFactory.CreateConnection();

            var checkSql = "SELECT COUNT(*) FROM drivers WHERE DRIVERNO = @DriverNo";
            // The pre-check turns a duplicate number into a 400 with a readable message instead of
            // a database error.
            var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { DriverNo = driverNo });
            if (exists > 0)
                return BadRequest(new { error = $"Driver / Employee #{driverNo} already exists." });

            // Null names become empty strings so the derived values below never see null.
            var firstNames = (request.DRIVERNAMES ?? string.Empty).Trim();
            var surname = (request.DRIVERSURENAME ?? string.Empty).Trim();
            // FULLNAMES defaults to surname first: first names 'Anna' and surname 'Smith' give
            // 'Smith Anna'. With only one part present, Trim removes the stray space.
            var fullNames = string.IsNullOrWhiteSpace(request.FULLNAMES) ? $"{surname} {firstNames}".Trim() : request.FULLNAMES.Trim();
            // Initials default to the first letter of the first names plus the first letter of the
            // surname, so 'Anna Smith' gives 'AS'. A missing part contributes nothing, and with
            // both missing the initials are an empty string.
            var initials = !string.IsNullOrWhiteSpace(request.INITIALS) ? request.INITIALS.Trim() : (firstNames.Length > 0 ? firstNames.Substring(0, 1) : "") + (surname.Length > 0 ? surname.Substring(0, 1) : "");

            // A blank company number becomes 999999, the same number GetLookups lists as the own
            // fleet.
            var crNumber = string.IsNullOrWhiteSpace(request.CRNUMBER) ? "999999" : request.CRNUMBER.Trim();
            var crName = request.CRNAME ?? string.Empty;
            // When no company name is sent it is looked up: first subgeneralinfo by number, then
            // for 999999 the trimmed companyinfo name or 'Own Fleet', and for any other unknown
            // number an empty string.
            if (string.IsNullOrWhiteSpace(crName))
            {
                var lookupCrSql = "SELECT CRNAME FROM subgeneralinfo WHERE CRNUMBER = @CrNumber LIMIT 1";
                // ExecuteScalar returns null when no subgeneralinfo row matches, which is what
                // triggers the ?? fallback chain.
                crName = await connection.ExecuteScalarAsync<string>(lookupCrSql, new { CrNumber = crNumber }) ?? (crNumber == "999999" ? (await connection.QueryFirstOrDefaultAsync<string>("SELECT COALESCE(NULLIF(TRIM(companyname), ''), 'Own Fleet') FROM companyinfo LIMIT 1")) ?? "Own Fleet" : "");
            }

            // The last seven columns are written as 'N', 'N', 'N', 'N', 0, 0, 0 directly in the
            // SQL, so a create always starts them at those values whatever the request holds.
            var insertSql = @"
                INSERT INTO drivers (
                    DRIVERNO, DRIVERSURENAME, DRIVERNAMES, FULLNAMES, INITIALS,
                    DRIVERID, DRIVERPASSPORT, DRIVERPASSPORTEXPDATE, DRIVERWORKSPERMIT, DRIVERWORKSPERMITEXPDATE,
                    DRIVERCELL, CRNUMBER, CRNAME, SITECODE,
                    DRIVERLICENSE, LICENSECODE, DRIVERLICENSEEXPDATE, DRIVERPDPEXPDATE, DRIVERMEDICALEXPDATE,
                    DRIVERSUSPENDED, DATEOFBIRTH, SEX, ETHNIC, EMPLOYEETYPE, SHIFTS,
                    startdate, leavingdate, reasonforleaving,
                    regno, sapnumber, selfonebudget, kilosbudget, foreman, ANGLONO,
                    PAYRATE, SUBSISTENCEALLOWANCE, COMPANYCONTRIBUTION, HOURLYRATE, demeritpoints,
                    SAGECODE, SAGECODE2,
                    KEATONSMEDICAL, KEATONSINDCUTION, CHRONICILLNES, KUDUMANEIND,
                    EMPLOYEETYPE1, EMPLOYEETYPE2, EMPLOYEETYPE3
                ) VALUES (
                    @DRIVERNO, @DRIVERSURENAME, @DRIVERNAMES, @FULLNAMES, @INITIALS,
                    @DRIVERID, @DRIVERPASSPORT, @DRIVERPASSPORTEXPDATE, @DRIVERWORKSPERMIT, @DRIVERWORKSPERMITEXPDATE,
                    @DRIVERCELL, @CRNUMBER, @CRNAME, @SITECODE,
                    @DRIVERLICENSE, @LICENSECODE, @DRIVERLICENSEEXPDATE, @DRIVERPDPEXPDATE, @DRIVERMEDICALEXPDATE,
                    @DRIVERSUSPENDED, @DATEOFBIRTH, @SEX, @ETHNIC, @EMPLOYEETYPE, @SHIFTS,
                    @startdate, @leavingdate, @reasonforleaving,
                    @regno, @sapnumber, @selfonebudget, @kilosbudget, @foreman, @ANGLONO,
                    @PAYRATE, @SUBSISTENCEALLOWANCE, @COMPANYCONTRIBUTION, @HOURLYRATE, @demeritpoints,
                    @SAGECODE, @SAGECODE2,
                    'N', 'N', 'N', 'N',
                    0, 0, 0
                )";

            // Property names must match the @ placeholders, since Dapper binds by name. Defaults
            // when the request leaves a value null: site, ethnic group and employee type 1,
            // licence code EC, sex M, start date today in UTC, money and budget fields 0, text
            // fields empty. DRIVERSUSPENDED becomes Y only for exactly 'Y'.
            var parameters = new
            {
                DRIVERNO = driverNo,
                DRIVERSURENAME = surname,
                DRIVERNAMES = firstNames,
                FULLNAMES = fullNames,
                INITIALS = initials,
                DRIVERID = request.DRIVERID ?? string.Empty,
                DRIVERPASSPORT = request.DRIVERPASSPORT ?? string.Empty,
                DRIVERPASSPORTEXPDATE = request.DRIVERPASSPORTEXPDATE,
                DRIVERWORKSPERMIT = request.DRIVERWORKSPERMIT ?? string.Empty,
                DRIVERWORKSPERMITEXPDATE = request.DRIVERWORKSPERMITEXPDATE,
                DRIVERCELL = request.DRIVERCELL ?? string.Empty,
                CRNUMBER = crNumber,
                CRNAME = crName,
                SITECODE = request.SITECODE ?? 1,
                SHIFTS = request.SHIFTS ?? request.SITECODE ?? 1,
                DRIVERLICENSE = request.DRIVERLICENSE ?? string.Empty,
                LICENSECODE = request.LICENSECODE ?? "EC",
                DRIVERLICENSEEXPDATE = request.DRIVERLICENSEEXPDATE,
                DRIVERPDPEXPDATE = request.DRIVERPDPEXPDATE,
                DRIVERMEDICALEXPDATE = request.DRIVERMEDICALEXPDATE,
                DRIVERSUSPENDED = request.DRIVERSUSPENDED == "Y" ? "Y" : "N",
                DATEOFBIRTH = request.DATEOFBIRTH,
                SEX = request.SEX ?? "M",
                ETHNIC = request.ETHNIC ?? 1,
                EMPLOYEETYPE = request.EMPLOYEETYPE ?? 1,
                startdate = request.startdate ?? DateTime.UtcNow.Date,
                leavingdate = request.leavingdate,
                reasonforleaving = request.reasonforleaving ?? string.Empty,
                regno = request.regno ?? string.Empty,
                sapnumber = request.sapnumber ?? string.Empty,
                selfonebudget = request.selfonebudget ?? 0m,
                kilosbudget = request.kilosbudget ?? 0,
                foreman = request.foreman ?? string.Empty,
                ANGLONO = request.ANGLONO ?? string.Empty,
                PAYRATE = request.PAYRATE ?? 0m,
                SUBSISTENCEALLOWANCE = request.SUBSISTENCEALLOWANCE ?? 0m,
                COMPANYCONTRIBUTION = request.COMPANYCONTRIBUTION ?? 0m,
                HOURLYRATE = request.HOURLYRATE ?? 0m,
                demeritpoints = request.demeritpoints ?? 0m,
                SAGECODE = request.SAGECODE ?? string.Empty,
                SAGECODE2 = request.SAGECODE2 ?? string.Empty
            };

            // There is no transaction here; an exception from the insert leaves the action before
            // any audit entry is written.
            await connection.ExecuteAsync(insertSql, parameters);

            // The audit call runs only after the row exists, and any exception from it is
            // swallowed so the client still gets 201 for a stored record.
            try
            {
                // null is passed where UpdateEmployee passes the previous row, and the parameter
                // object supplies the stored values.
                await _auditService.LogAsync("Driver", driverNo, "CREATE", HttpContext, null, parameters, $"Created new driver #{driverNo} ({surname} {firstNames})", null, null);
            }
            catch
            {
            }

            // CreatedAtAction returns 201 with a Location header pointing at GetByDriverNo for the
            // trimmed number.
            return CreatedAtAction(nameof(GetByDriverNo), new { driverNo = driverNo }, new { message = "Driver / Employee created successfully", driverNo = driverNo });
        }

        // PUT /api/employees/{driverNo} — update existing employee
        [HttpPut("{driverNo}")]
        public async Task<IActionResult> UpdateEmployee(string driverNo, [FromBody] DriverEmployee request)
        {
            // Works as a partial update: the stored row is read first, and every field the request
            // leaves null keeps its stored value, falling back to the same defaults as
            // CreateEmployee when both are null.
            if (string.IsNullOrWhiteSpace(driverNo) || request == null)
                return BadRequest(new { error = "Driver Number and valid data are required" });

            // The trimmed route number is the key. The body's DRIVERNO is never used, so this
            // endpoint cannot renumber an employee; ChangeEmployeeCode does that.
            var cleanNo = driverNo.Trim();

            using var connection = _dbConnectionFactory.CreateConnection();

            var getSql = "SELECT * FROM drivers WHERE DRIVERNO = @DriverNo LIMIT 1";
            // An unknown number gives 404; the update never inserts a new row.
            var existing = await connection.QueryFirstOrDefaultAsync<DriverEmployee>(getSql, new { DriverNo = cleanNo });
            if (existing == null)
                return NotFound(new { error = $"Driver / Employee #{cleanNo} not found." });

            // An empty string in the request is not null, so it overwrites the stored value; only
            // null means keep. Sending DRIVERNAMES as "" stores an empty first name.
            var firstNames = (request.DRIVERNAMES ?? existing.DRIVERNAMES ?? string.Empty).Trim();
            var surname = (request.DRIVERSURENAME ?? existing.DRIVERSURENAME ?? string.Empty).Trim();
            // Unlike the plain name fields, a blank FULLNAMES does not clear the value: it falls
            // back to the stored full name, then to 'surname firstnames' built from the merged
            // names.
            var fullNames = string.IsNullOrWhiteSpace(request.FULLNAMES) ? (string.IsNullOrWhiteSpace(existing.FULLNAMES) ? $"{surname} {firstNames}".Trim() : existing.FULLNAMES.Trim()) : request.FULLNAMES.Trim();
            // Initials follow the same order: the request value, then the stored value, then
            // letters derived from the merged names.
            var initials = !string.IsNullOrWhiteSpace(request.INITIALS) ? request.INITIALS.Trim() : (!string.IsNullOrWhiteSpace(existing.INITIALS) ? existing.INITIALS.Trim() : (firstNames.Length > 0 ? firstNames.Substring(0, 1) : "") + (surname.Length > 0 ? surname.Substring(0, 1) : ""));

            // A blank company number keeps the stored one; 999999 is used only when the stored
            // value is also null.
            var crNumber = !string.IsNullOrWhiteSpace(request.CRNUMBER) ? request.CRNUMBER.Trim() : (existing.CRNUMBER ?? "999999");
            var crName = request.CRNAME ?? existing.CRNAME ?? string.Empty;
            // The name is looked up again only when it ends up blank and the number differs from
            // the stored one, using the same fallback chain as CreateEmployee.
            if (string.IsNullOrWhiteSpace(crName) && crNumber != existing.CRNUMBER)
            {
                var lookupCrSql = "SELECT CRNAME FROM subgeneralinfo WHERE CRNUMBER = @CrNumber LIMIT 1";
                crName = await connection.ExecuteScalarAsync<string>(lookupCrSql, new { CrNumber = crNumber }) ?? (crNumber == "999999" ? (await connection.QueryFirstOrDefaultAsync<string>("SELECT COALESCE(NULLIF(TRIM(companyname), ''), 'Own Fleet') FROM companyinfo LIMIT 1")) ?? "Own Fleet" : "");
            }

            // DRIVERNO is not in the SET list, and the columns that CreateEmployee fixes to N or 0
            // are not touched by an update.
            var updateSql = @"
                UPDATE drivers SET
                    DRIVERSURENAME = @DRIVERSURENAME,
                    DRIVERNAMES = @DRIVERNAMES,
                    FULLNAMES = @FULLNAMES,
                    INITIALS = @INITIALS,
                    DRIVERID = @DRIVERID,
                    DRIVERPASSPORT = @DRIVERPASSPORT,
                    DRIVERPASSPORTEXPDATE = @DRIVERPASSPORTEXPDATE,
                    DRIVERWORKSPERMIT = @DRIVERWORKSPERMIT,
                    DRIVERWORKSPERMITEXPDATE = @DRIVERWORKSPERMITEXPDATE,
                    DRIVERCELL = @DRIVERCELL,
                    CRNUMBER = @CRNUMBER,
                    CRNAME = @CRNAME,
                    SITECODE = @SITECODE,
                    SHIFTS = @SHIFTS,
                    DRIVERLICENSE = @DRIVERLICENSE,
                    LICENSECODE = @LICENSECODE,
                    DRIVERLICENSEEXPDATE = @DRIVERLICENSEEXPDATE,
                    DRIVERPDPEXPDATE = @DRIVERPDPEXPDATE,
                    DRIVERMEDICALEXPDATE = @DRIVERMEDICALEXPDATE,
                    DRIVERSUSPENDED = @DRIVERSUSPENDED,
                    DATEOFBIRTH = @DATEOFBIRTH,
                    SEX = @SEX,
                    ETHNIC = @ETHNIC,
                    EMPLOYEETYPE = @EMPLOYEETYPE,
                    startdate = @startdate,
                    leavingdate = @leavingdate,
                    reasonforleaving = @reasonforleaving,
                    regno = @regno,
                    sapnumber = @sapnumber,
                    selfonebudget = @selfonebudget,
                    kilosbudget = @kilosbudget,
                    foreman = @foreman,
                    ANGLONO = @ANGLONO,
                    PAYRATE = @PAYRATE,
                    SUBSISTENCEALLOWANCE = @SUBSISTENCEALLOWANCE,
                    COMPANYCONTRIBUTION = @COMPANYCONTRIBUTION,
                    HOURLYRATE = @HOURLYRATE,
                    demeritpoints = @demeritpoints,
                    SAGECODE = @SAGECODE,
                    SAGECODE2 = @SAGECODE2
                WHERE DRIVERNO = @DriverNo";

            // DRIVERSUSPENDED changes only for exactly 'Y' or 'N'; null or any other text keeps
            // the stored flag, and a stored NULL is written back as N.
            var parameters = new
            {
                DriverNo = cleanNo,
                DRIVERSURENAME = surname,
                DRIVERNAMES = firstNames,
                FULLNAMES = fullNames,
                INITIALS = initials,
                DRIVERID = request.DRIVERID ?? existing.DRIVERID ?? string.Empty,
                DRIVERPASSPORT = request.DRIVERPASSPORT ?? existing.DRIVERPASSPORT ?? string.Empty,
                DRIVERPASSPORTEXPDATE = request.DRIVERPASSPORTEXPDATE ?? existing.DRIVERPASSPORTEXPDATE,
                DRIVERWORKSPERMIT = request.DRIVERWORKSPERMIT ?? existing.DRIVERWORKSPERMIT ?? string.Empty,
                DRIVERWORKSPERMITEXPDATE = request.DRIVERWORKSPERMITEXPDATE ?? existing.DRIVERWORKSPERMITEXPDATE,
                DRIVERCELL = request.DRIVERCELL ?? existing.DRIVERCELL ?? string.Empty,
                CRNUMBER = crNumber,
                CRNAME = crName,
                SITECODE = request.SITECODE ?? existing.SITECODE ?? 1,
                SHIFTS = request.SHIFTS ?? existing.SHIFTS ?? request.SITECODE ?? existing.SITECODE ?? 1,
                DRIVERLICENSE = request.DRIVERLICENSE ?? existing.DRIVERLICENSE ?? string.Empty,
                LICENSECODE = request.LICENSECODE ?? existing.LICENSECODE ?? "EC",
                DRIVERLICENSEEXPDATE = request.DRIVERLICENSEEXPDATE ?? existing.DRIVERLICENSEEXPDATE,
                DRIVERPDPEXPDATE = request.DRIVERPDPEXPDATE ?? existing.DRIVERPDPEXPDATE,
                DRIVERMEDICALEXPDATE = request.DRIVERMEDICALEXPDATE ?? existing.DRIVERMEDICALEXPDATE,
                DRIVERSUSPENDED = request.DRIVERSUSPENDED == "Y" ? "Y" : (request.DRIVERSUSPENDED == "N" ? "N" : (existing.DRIVERSUSPENDED ?? "N")),
                DATEOFBIRTH = request.DATEOFBIRTH ?? existing.DATEOFBIRTH,
                SEX = request.SEX ?? existing.SEX ?? "M",
                ETHNIC = request.ETHNIC ?? existing.ETHNIC ?? 1,
                EMPLOYEETYPE = request.EMPLOYEETYPE ?? existing.EMPLOYEETYPE ?? 1,
                startdate = request.startdate ?? existing.startdate,
                leavingdate = request.leavingdate ?? existing.leavingdate,
                reasonforleaving = request.reasonforleaving ?? existing.reasonforleaving ?? string.Empty,
                regno = request.regno ?? existing.regno ?? string.Empty,
                sapnumber = request.sapnumber ?? existing.sapnumber ?? string.Empty,
                selfonebudget = request.selfonebudget ?? existing.selfonebudget ?? 0m,
                kilosbudget = request.kilosbudget ?? existing.kilosbudget ?? 0,
                foreman = request.foreman ?? existing.foreman ?? string.Empty,
                ANGLONO = request.ANGLONO ?? existing.ANGLONO ?? string.Empty,
                PAYRATE = request.PAYRATE ?? existing.PAYRATE ?? 0m,
                SUBSISTENCEALLOWANCE = request.SUBSISTENCEALLOWANCE ?? existing.SUBSISTENCEALLOWANCE ?? 0m,
                COMPANYCONTRIBUTION = request.COMPANYCONTRIBUTION ?? existing.COMPANYCONTRIBUTION ?? 0m,
                HOURLYRATE = request.HOURLYRATE ?? existing.HOURLYRATE ?? 0m,
                demeritpoints = request.demeritpoints ?? existing.demeritpoints ?? 0m,
                SAGECODE = request.SAGECODE ?? existing.SAGECODE ?? string.Empty,
                SAGECODE2 = request.SAGECODE2 ?? existing.SAGECODE2 ?? string.Empty
            };

            // Rows affected is not checked; the existence check above has already answered 404 for
            // unknown numbers.
            await connection.ExecuteAsync(updateSql, parameters);

            try
            {
                // existing carries the values before the change and parameters those after it;
                // exceptions from the audit call are ignored, as in CreateEmployee.
                await _auditService.LogAsync("Driver", cleanNo, "UPDATE", HttpContext, existing, parameters, $"Updated driver #{cleanNo} ({surname} {firstNames})", null, null);
            }
            catch
            {
            }

            return Ok(new { message = "Driver / Employee updated successfully" });
        }

        // ==========================================
        // EMPLOYEE TYPES (Additional Employee Roles)
        // ==========================================

        // GET /api/employees/{driverNo}/types
        [HttpGet("{driverNo}/types")]
        public async Task<IActionResult> GetEmployeeTypes(string driverNo)
        {
            // Lists the employee's additional types from empaddtypes. The LEFT JOIN keeps
            // assignments whose type no longer exists in employeetypes, with Code and Description
            // null.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // Ascending ORDER BY on the joined description puts assignments with an unknown type
            // (NULL description) first in MySQL.
            var sql = @"
                SELECT a1.*, s.CODE AS Code, s.DESCRIPTION AS Description, a1.EMPTYPE AS EmpType, a1.EMPCODE AS EmpCode
                FROM empaddtypes a1
                LEFT OUTER JOIN employeetypes s ON s.CODE = a1.EMPTYPE
                WHERE a1.EMPCODE = @DriverNo
                ORDER BY s.DESCRIPTION";

            var data = await connection.QueryAsync<dynamic>(sql, new { DriverNo = driverNo.Trim() });
            return Ok(data);
        }

        // POST /api/employees/{driverNo}/types
        [HttpPost("{driverNo}/types")]
        public async Task<IActionResult> AddEmployeeType(string driverNo, [FromBody] EmployeeTypeDto dto)
        {
            // Type codes must be positive; a missing body or a code of 0 gives 400 before any
            // query runs.
            if (string.IsNullOrWhiteSpace(driverNo) || dto == null || dto.EmpType <= 0)
                return BadRequest(new { error = "Driver Number and valid Employee Type are required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var checkSql = "SELECT COUNT(*) FROM empaddtypes WHERE EMPCODE = @DriverNo AND EMPTYPE = @EmpType";
            // The pre-check keeps each employee/type pair unique through this endpoint, returning
            // 400 instead of adding a second identical row.
            var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { DriverNo = driverNo.Trim(), EmpType = dto.EmpType });
            if (exists > 0)
                return BadRequest(new { error = "This employee type is already assigned to this employee." });

            var insertSql = "INSERT INTO empaddtypes (EMPCODE, EMPTYPE) VALUES (@DriverNo, @EmpType)";
            await connection.ExecuteAsync(insertSql, new { DriverNo = driverNo.Trim(), EmpType = dto.EmpType });

            return Ok(new { message = "Employee type added successfully" });
        }

        // PUT /api/employees/{driverNo}/types/{oldEmpType}
        [HttpPut("{driverNo}/types/{oldEmpType}")]
        public async Task<IActionResult> UpdateEmployeeType(string driverNo, int oldEmpType, [FromBody] EmployeeTypeDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || dto == null || dto.EmpType <= 0)
                return BadRequest(new { error = "Driver Number and valid Employee Type are required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // The duplicate check is needed only when the type really changes; saving the same
            // type again skips it.
            if (oldEmpType != dto.EmpType)
            {
                var checkSql = "SELECT COUNT(*) FROM empaddtypes WHERE EMPCODE = @DriverNo AND EMPTYPE = @EmpType";
                var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { DriverNo = driverNo.Trim(), EmpType = dto.EmpType });
                if (exists > 0)
                    return BadRequest(new { error = "This employee type is already assigned to this employee." });
            }

            // The row is located by its old type. If none matched, for example because that
            // assignment was already removed, the new type is inserted instead, so the call
            // behaves as an upsert.
            var updateSql = "UPDATE empaddtypes SET EMPTYPE = @NewEmpType WHERE EMPCODE = @DriverNo AND EMPTYPE = @OldEmpType";
            var rows = await connection.ExecuteAsync(updateSql, new { DriverNo = driverNo.Trim(), OldEmpType = oldEmpType, NewEmpType = dto.EmpType });

            if (rows == 0)
            {
                var insertSql = "INSERT INTO empaddtypes (EMPCODE, EMPTYPE) VALUES (@DriverNo, @EmpType)";
                await connection.ExecuteAsync(insertSql, new { DriverNo = driverNo.Trim(), EmpType = dto.EmpType });
            }

            return Ok(new { message = "Employee type updated successfully" });
        }

        // DELETE /api/employees/{driverNo}/types/{empType}
        [HttpDelete("{driverNo}/types/{empType}")]
        public async Task<IActionResult> DeleteEmployeeType(string driverNo, int empType)
        {
            // Deleting a type that is not assigned still returns 200, because affected rows are
            // not checked.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var deleteSql = "DELETE FROM empaddtypes WHERE EMPCODE = @DriverNo AND EMPTYPE = @EmpType";
            await connection.ExecuteAsync(deleteSql, new { DriverNo = driverNo.Trim(), EmpType = empType });

            return Ok(new { message = "Employee type removed successfully" });
        }

        // GET /api/employees/lookups/employee-types
        [HttpGet("lookups/employee-types")]
        public async Task<IActionResult> GetMasterEmployeeTypes()
        {
            // Master list of all employee types ordered by description, without any filtering.
            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = "SELECT CODE AS Code, DESCRIPTION AS Description FROM employeetypes ORDER BY Description";
            var list = await connection.QueryAsync<dynamic>(sql);
            return Ok(list);
        }

        // POST /api/employees/lookups/employee-types
        [HttpPost("lookups/employee-types")]
        public async Task<IActionResult> CreateMasterEmployeeType([FromBody] EmployeeTypeMasterDto dto)
        {
            if (dto == null || string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { error = "Description is required" });

            // Descriptions are stored trimmed and upper-cased, so 'driver ' and 'DRIVER' count as
            // the same type.
            var desc = dto.Description.Trim().ToUpper();
            using var connection = _dbConnectionFactory.CreateConnection();
            // The check trims and upper-cases the stored values too, so it also catches stored
            // rows in mixed case or with surrounding spaces.
            var checkSql = "SELECT COUNT(*) FROM employeetypes WHERE UPPER(TRIM(DESCRIPTION)) = UPPER(@Description)";
            var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { Description = desc });
            if (exists > 0)
                return BadRequest(new { error = "An employee type with this description already exists." });

            // The insert and LAST_INSERT_ID() run as one batch on the same connection, so
            // ExecuteScalar returns the auto-increment CODE created by this insert.
            var insertSql = @"
                INSERT INTO employeetypes (DESCRIPTION)
                VALUES (@Description);
                SELECT LAST_INSERT_ID();";

            var newId = await connection.ExecuteScalarAsync<int>(insertSql, new { Description = desc });
            return Ok(new { message = "Employee type created successfully", Code = newId, Description = desc });
        }

        // PUT /api/employees/lookups/employee-types/{code}
        [HttpPut("lookups/employee-types/{code}")]
        public async Task<IActionResult> UpdateMasterEmployeeType(int code, [FromBody] EmployeeTypeMasterDto dto)
        {
            // Codes start at 1; zero or negative codes are rejected before touching the database.
            if (code <= 0 || dto == null || string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { error = "Valid Code and Description are required" });

            var desc = dto.Description.Trim().ToUpper();
            using var connection = _dbConnectionFactory.CreateConnection();

            // CODE != @Code lets a type keep its own description, such as a case-only edit, while
            // still blocking a clash with another type.
            var checkSql = "SELECT COUNT(*) FROM employeetypes WHERE UPPER(TRIM(DESCRIPTION)) = UPPER(@Description) AND CODE != @Code";
            var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { Description = desc, Code = code });
            if (exists > 0)
                return BadRequest(new { error = "Another employee type with this description already exists." });

            var updateSql = "UPDATE employeetypes SET DESCRIPTION = @Description WHERE CODE = @Code";
            var rows = await connection.ExecuteAsync(updateSql, new { Description = desc, Code = code });
            // Zero affected rows is treated as an unknown code and answered with 404.
            if (rows == 0)
                return NotFound(new { error = "Employee type not found" });

            return Ok(new { message = "Employee type updated successfully", Code = code, Description = desc });
        }

        // DELETE /api/employees/lookups/employee-types/{code}
        [HttpDelete("lookups/employee-types/{code}")]
        public async Task<IActionResult> DeleteMasterEmployeeType(int code)
        {
            // Deletion is refused while the type is used as a main type on drivers or as an
            // additional type in empaddtypes. The message adds both counts: 3 drivers plus 2
            // additional assignments report 5 records.
            if (code <= 0)
                return BadRequest(new { error = "Valid Code is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var checkDriversSql = "SELECT COUNT(*) FROM drivers WHERE EMPLOYEETYPE = @Code";
            var driverCount = await connection.ExecuteScalarAsync<int>(checkDriversSql, new { Code = code });

            var checkEmpAddTypesSql = "SELECT COUNT(*) FROM empaddtypes WHERE EMPTYPE = @Code";
            var addTypeCount = await connection.ExecuteScalarAsync<int>(checkEmpAddTypesSql, new { Code = code });

            if (driverCount > 0 || addTypeCount > 0)
            {
                var totalAssigned = driverCount + addTypeCount;
                return BadRequest(new { error = $"Cannot delete employee type because it is currently assigned to {totalAssigned} employee record(s)." });
            }

            var deleteSql = "DELETE FROM employeetypes WHERE CODE = @Code";
            var rows = await connection.ExecuteAsync(deleteSql, new { Code = code });
            // Zero rows deleted means the code did not exist and gives 404.
            if (rows == 0)
                return NotFound(new { error = "Employee type not found" });

            return Ok(new { message = "Employee type deleted successfully", Code = code });
        }

        // ==========================================
        // EMPLOYEE SITES (Site Assignments)
        // ==========================================

        // GET /api/employees/{driverNo}/sites
        [HttpGet("{driverNo}/sites")]
        public async Task<IActionResult> GetEmployeeSites(string driverNo)
        {
            // Same shape as the type list: the employee's empaddsites rows with the site name, and
            // a NULL DESIGNATED returned as N.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = @"
                SELECT a1.*, s.CODE AS Code, s.DESCRIPTION AS SiteName, s.DESCRIPTION AS Description, a1.SITECODE AS SiteCode, a1.EMPCODE AS EmpCode, COALESCE(a1.DESIGNATED, 'N') AS Designated
                FROM empaddsites a1
                LEFT OUTER JOIN sites s ON s.CODE = a1.SITECODE
                WHERE a1.EMPCODE = @DriverNo
                ORDER BY s.DESCRIPTION";

            var data = await connection.QueryAsync<dynamic>(sql, new { DriverNo = driverNo.Trim() });
            return Ok(data);
        }

        // POST /api/employees/{driverNo}/sites
        [HttpPost("{driverNo}/sites")]
        public async Task<IActionResult> AddEmployeeSite(string driverNo, [FromBody] EmployeeSiteDto dto)
        {
            // SiteCode must be positive. Designated is stored as Y only for exactly 'Y'; anything
            // else, including null, becomes N.
            if (string.IsNullOrWhiteSpace(driverNo) || dto == null || dto.SiteCode <= 0)
                return BadRequest(new { error = "Driver Number and valid Site are required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // The pre-check keeps each employee/site pair unique through this endpoint.
            var checkSql = "SELECT COUNT(*) FROM empaddsites WHERE EMPCODE = @DriverNo AND SITECODE = @SiteCode";
            var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { DriverNo = driverNo.Trim(), SiteCode = dto.SiteCode });
            if (exists > 0)
                return BadRequest(new { error = "This site is already assigned to this employee." });

            var insertSql = "INSERT INTO empaddsites (EMPCODE, SITECODE, DESIGNATED) VALUES (@DriverNo, @SiteCode, @Designated)";
            await connection.ExecuteAsync(insertSql, new { DriverNo = driverNo.Trim(), SiteCode = dto.SiteCode, Designated = dto.Designated == "Y" ? "Y" : "N" });

            return Ok(new { message = "Site assigned successfully" });
        }

        // PUT /api/employees/{driverNo}/sites/{oldSiteCode}
        [HttpPut("{driverNo}/sites/{oldSiteCode}")]
        public async Task<IActionResult> UpdateEmployeeSite(string driverNo, int oldSiteCode, [FromBody] EmployeeSiteDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || dto == null || dto.SiteCode <= 0)
                return BadRequest(new { error = "Driver Number and valid Site are required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            // As with types, the duplicate check runs only when the site itself changes, so
            // editing just the Designated flag of the same site is allowed.
            if (oldSiteCode != dto.SiteCode)
            {
                var checkSql = "SELECT COUNT(*) FROM empaddsites WHERE EMPCODE = @DriverNo AND SITECODE = @SiteCode";
                var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { DriverNo = driverNo.Trim(), SiteCode = dto.SiteCode });
                if (exists > 0)
                    return BadRequest(new { error = "This site is already assigned to this employee." });
            }

            // One statement changes both the site and its Designated flag. When no row has the old
            // site, the new assignment is inserted instead.
            var updateSql = "UPDATE empaddsites SET SITECODE = @NewSiteCode, DESIGNATED = @Designated WHERE EMPCODE = @DriverNo AND SITECODE = @OldSiteCode";
            var rows = await connection.ExecuteAsync(updateSql, new
            {
                DriverNo = driverNo.Trim(),
                OldSiteCode = oldSiteCode,
                NewSiteCode = dto.SiteCode,
                Designated = dto.Designated == "Y" ? "Y" : "N"
            });

            if (rows == 0)
            {
                var insertSql = "INSERT INTO empaddsites (EMPCODE, SITECODE, DESIGNATED) VALUES (@DriverNo, @SiteCode, @Designated)";
                await connection.ExecuteAsync(insertSql, new { DriverNo = driverNo.Trim(), SiteCode = dto.SiteCode, Designated = dto.Designated == "Y" ? "Y" : "N" });
            }

            return Ok(new { message = "Site assignment updated successfully" });
        }

        // DELETE /api/employees/{driverNo}/sites/{siteCode}
        [HttpDelete("{driverNo}/sites/{siteCode}")]
        public async Task<IActionResult> DeleteEmployeeSite(string driverNo, int siteCode)
        {
            // Removing a site that was not assigned still returns 200.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var deleteSql = "DELETE FROM empaddsites WHERE EMPCODE = @DriverNo AND SITECODE = @SiteCode";
            await connection.ExecuteAsync(deleteSql, new { DriverNo = driverNo.Trim(), SiteCode = siteCode });

            return Ok(new { message = "Site assignment removed successfully" });
        }

        // ==========================================
        // DRIVER LICENSES & PDP HISTORY
        // ==========================================

        // GET /api/employees/{driverNo}/licpdp
        [HttpGet("{driverNo}/licpdp")]
        public async Task<IActionResult> GetDriverLicPdp(string driverNo)
        {
            // Returns the employee's licence/PDP history, newest expiry first. NULL flags come
            // back as N, a NULL licence number as empty and a NULL licence code as EC.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                SELECT 
                    AUTONO AS AutoNo,
                    DRIVERNO AS DriverNo,
                    ENTEREDDATE AS EnteredDate,
                    ENTEREDUSER AS EnteredUser,
                    EXPDATE AS ExpDate,
                    COALESCE(LICRENEW, 'N') AS LicRenew,
                    COALESCE(PDPRENEW, 'N') AS PdpRenew,
                    COALESCE(LICENO, '') AS LiceNo,
                    COALESCE(LICECODE, 'EC') AS LiceCode,
                    COALESCE(DANGEROUSGOODS, 'N') AS DangerousGoods,
                    COALESCE(GOODS, 'N') AS Goods,
                    COALESCE(POEPLE, 'N') AS Poeple,
                    PDPEXPDATE AS PdpExpDate
                FROM driverslicpdp
                WHERE DRIVERNO = @DriverNo
                ORDER BY EXPDATE DESC";

            var list = await connection.QueryAsync<DriverLicPdpDto>(sql, new { DriverNo = driverNo.Trim() });
            return Ok(list);
        }

        // POST /api/employees/{driverNo}/licpdp
        [HttpPost("{driverNo}/licpdp")]
        public async Task<IActionResult> AddDriverLicPdp(string driverNo, [FromBody] DriverLicPdpDto dto)
        {
            // Each call adds a new history row; the matching fields on the drivers row are then
            // overwritten from it.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            // The entering user comes from the X-User-Code header, else X-User-Name, else SYSTEM.
            // FirstOrDefault yields null only when a header is absent, so a present but empty
            // header reaches the check below instead of falling through.
            var currentUser = HttpContext.Request.Headers["X-User-Code"].FirstOrDefault()
                           ?? HttpContext.Request.Headers["X-User-Name"].FirstOrDefault()
                           ?? "SYSTEM";

            if (string.IsNullOrWhiteSpace(currentUser)) currentUser = "SYSTEM";
            // ENTEREDUSER keeps at most 25 characters; the chronic-condition endpoint cuts to 20
            // and the code change to 10.
            if (currentUser.Length > 25) currentUser = currentUser.Substring(0, 25);

            // Flags become Y only for exactly 'Y'. EnteredDate defaults to today's server-local
            // date, the licence number to an empty string and the licence code to EC.
            var parameters = new
            {
                DriverNo = driverNo.Trim(),
                EnteredDate = dto.EnteredDate ?? DateTime.Today,
                EnteredUser = currentUser,
                ExpDate = dto.ExpDate,
                LicRenew = dto.LicRenew == "Y" ? "Y" : "N",
                PdpRenew = dto.PdpRenew == "Y" ? "Y" : "N",
                LiceNo = dto.LiceNo?.Trim() ?? string.Empty,
                LiceCode = dto.LiceCode?.Trim() ?? "EC",
                DangerousGoods = dto.DangerousGoods == "Y" ? "Y" : "N",
                Goods = dto.Goods == "Y" ? "Y" : "N",
                Poeple = dto.Poeple == "Y" ? "Y" : "N",
                PdpExpDate = dto.PdpExpDate
            };

            // Insert and LAST_INSERT_ID() share one batch, so newId is the AUTONO of this new row.
            var sql = @"
                INSERT INTO driverslicpdp (
                    DRIVERNO, ENTEREDDATE, ENTEREDUSER, EXPDATE, LICRENEW, PDPRENEW, 
                    LICENO, LICECODE, DANGEROUSGOODS, GOODS, POEPLE, PDPEXPDATE
                ) VALUES (
                    @DriverNo, @EnteredDate, @EnteredUser, @ExpDate, @LicRenew, @PdpRenew, 
                    @LiceNo, @LiceCode, @DangerousGoods, @Goods, @Poeple, @PdpExpDate
                );
                SELECT LAST_INSERT_ID();";

            var newId = await connection.ExecuteScalarAsync<int>(sql, parameters);

            // The copy to drivers keeps its summary columns current. NULLIF turns an empty number
            // or code into NULL so COALESCE keeps the stored value, and null dates likewise keep
            // the stored dates. Any error is ignored because the history row is already saved.
            try
            {
                var updateDriverSql = @"
                    UPDATE drivers 
                    SET 
                        DRIVERLICENSE = COALESCE(NULLIF(@LiceNo, ''), DRIVERLICENSE),
                        LICENSECODE = COALESCE(NULLIF(@LiceCode, ''), LICENSECODE),
                        DRIVERLICENSEEXPDATE = COALESCE(@ExpDate, DRIVERLICENSEEXPDATE),
                        DRIVERPDPEXPDATE = COALESCE(@PdpExpDate, DRIVERPDPEXPDATE)
                    WHERE DRIVERNO = @DriverNo";
                await connection.ExecuteAsync(updateDriverSql, new
                {
                    parameters.LiceNo,
                    parameters.LiceCode,
                    parameters.ExpDate,
                    parameters.PdpExpDate,
                    DriverNo = driverNo.Trim()
                });
            }
            catch
            {
            }

            return Ok(new { message = "License & PDP record added successfully", autoNo = newId });
        }

        // PUT /api/employees/{driverNo}/licpdp/{autoNo}
        [HttpPut("{driverNo}/licpdp/{autoNo}")]
        public async Task<IActionResult> UpdateDriverLicPdp(string driverNo, int autoNo, [FromBody] DriverLicPdpDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || autoNo <= 0)
                return BadRequest(new { error = "Driver Number and valid Record ID are required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            // Only the row with this AUTONO that belongs to this employee changes; a mismatched
            // number and ID change nothing and still return 200. ENTEREDDATE and ENTEREDUSER keep
            // their original values.
            var sql = @"
                UPDATE driverslicpdp
                SET 
                    EXPDATE = @ExpDate,
                    LICRENEW = @LicRenew,
                    PDPRENEW = @PdpRenew,
                    LICENO = @LiceNo,
                    LICECODE = @LiceCode,
                    DANGEROUSGOODS = @DangerousGoods,
                    GOODS = @Goods,
                    POEPLE = @Poeple,
                    PDPEXPDATE = @PdpExpDate
                WHERE AUTONO = @AutoNo AND DRIVERNO = @DriverNo";

            // Values are normalised exactly as in AddDriverLicPdp, but there is no EnteredDate
            // default because that column is not updated.
            var parameters = new
            {
                AutoNo = autoNo,
                DriverNo = driverNo.Trim(),
                ExpDate = dto.ExpDate,
                LicRenew = dto.LicRenew == "Y" ? "Y" : "N",
                PdpRenew = dto.PdpRenew == "Y" ? "Y" : "N",
                LiceNo = dto.LiceNo?.Trim() ?? string.Empty,
                LiceCode = dto.LiceCode?.Trim() ?? "EC",
                DangerousGoods = dto.DangerousGoods == "Y" ? "Y" : "N",
                Goods = dto.Goods == "Y" ? "Y" : "N",
                Poeple = dto.Poeple == "Y" ? "Y" : "N",
                PdpExpDate = dto.PdpExpDate
            };

            await connection.ExecuteAsync(sql, parameters);

            // The drivers row takes the values of the record just edited, with the same
            // keep-if-empty rules as the insert, whether or not this record has the latest expiry.
            try
            {
                var updateDriverSql = @"
                    UPDATE drivers 
                    SET 
                        DRIVERLICENSE = COALESCE(NULLIF(@LiceNo, ''), DRIVERLICENSE),
                        LICENSECODE = COALESCE(NULLIF(@LiceCode, ''), LICENSECODE),
                        DRIVERLICENSEEXPDATE = COALESCE(@ExpDate, DRIVERLICENSEEXPDATE),
                        DRIVERPDPEXPDATE = COALESCE(@PdpExpDate, DRIVERPDPEXPDATE)
                    WHERE DRIVERNO = @DriverNo";
                await connection.ExecuteAsync(updateDriverSql, new
                {
                    parameters.LiceNo,
                    parameters.LiceCode,
                    parameters.ExpDate,
                    parameters.PdpExpDate,
                    DriverNo = driverNo.Trim()
                });
            }
            catch
            {
            }

            return Ok(new { message = "License & PDP record updated successfully" });
        }

        // DELETE /api/employees/{driverNo}/licpdp/{autoNo}
        [HttpDelete("{driverNo}/licpdp/{autoNo}")]
        public async Task<IActionResult> DeleteDriverLicPdp(string driverNo, int autoNo)
        {
            // Removes one history row; the drivers summary columns keep whatever they already
            // hold.
            if (string.IsNullOrWhiteSpace(driverNo) || autoNo <= 0)
                return BadRequest(new { error = "Driver Number and valid Record ID are required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = "DELETE FROM driverslicpdp WHERE AUTONO = @AutoNo AND DRIVERNO = @DriverNo";
            await connection.ExecuteAsync(sql, new { AutoNo = autoNo, DriverNo = driverNo.Trim() });

            return Ok(new { message = "License & PDP record deleted successfully" });
        }

        // ==========================================
        // DRIVER CHRONIC MEDICAL CONDITIONS
        // ==========================================

        [HttpGet("{driverNo}/medical-conditions")]
        public async Task<IActionResult> GetDriverMedicalConditions(string driverNo)
        {
            // Lists chronic-condition records with the condition description and interval settings
            // from medicalconditions, most recent report first and then newest id.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                SELECT 
                    dmc.AUTONO AS AutoNo,
                    dmc.DRIVERNO AS DriverNo,
                    dmc.MEDICALCONDITION AS MedicalCondition,
                    dmc.LASTREPORTDATE AS LastReportDate,
                    dmc.FOLLOWUPDATE AS FollowUpDate,
                    COALESCE(dmc.FOLLOWEDUP, 'N') AS FollowedUp,
                    dmc.DATEFOLLOWEDUP AS DateFollowedUp,
                    dmc.USERCODE AS UserCode,
                    COALESCE(mc.DESCRIPTION, '') AS Description,
                    mc.INTERVALS AS Intervals,
                    mc.INTERVALTYPE AS IntervalType,
                    mc.CHECKVALIDATION AS CheckValidation
                FROM drivermedicalcondition dmc
                LEFT OUTER JOIN medicalconditions mc ON mc.AUTONO = dmc.MEDICALCONDITION
                WHERE dmc.DRIVERNO = @DriverNo
                ORDER BY dmc.LASTREPORTDATE DESC, dmc.AUTONO DESC";

            var list = await connection.QueryAsync<DriverMedicalConditionDto>(sql, new { DriverNo = driverNo.Trim() });
            return Ok(list);
        }

        /// <summary>
        /// Adds a chronic-condition record. Unlike the licence and medical endpoints, nothing is
        /// written back to the drivers row.
        /// </summary>
        [HttpPost("{driverNo}/medical-conditions")]
        public async Task<IActionResult> AddDriverMedicalCondition(string driverNo, [FromBody] DriverMedicalConditionDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            // The condition id must be present and positive; all date fields may be omitted.
            if (dto.MedicalCondition == null || dto.MedicalCondition <= 0)
                return BadRequest(new { error = "Medical condition is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var currentUser = HttpContext.Request.Headers["X-User-Code"].FirstOrDefault()
                           ?? HttpContext.Request.Headers["X-User-Name"].FirstOrDefault()
                           ?? "SYSTEM";

            if (string.IsNullOrWhiteSpace(currentUser)) currentUser = "SYSTEM";
            // USERCODE keeps at most 20 characters, after the same header fallback as the
            // licence/PDP insert.
            if (currentUser.Length > 20) currentUser = currentUser.Substring(0, 20);

            var sql = @"
                INSERT INTO drivermedicalcondition (
                    DRIVERNO, MEDICALCONDITION, LASTREPORTDATE, FOLLOWUPDATE, FOLLOWEDUP, DATEFOLLOWEDUP, USERCODE
                ) VALUES (
                    @DriverNo, @MedicalCondition, @LastReportDate, @FollowUpDate, @FollowedUp, @DateFollowedUp, @UserCode
                );
                SELECT LAST_INSERT_ID();";

            // LastReportDate defaults to today. When FollowedUp is Y and no follow-up date is
            // given, today is used; otherwise the supplied date, possibly null, is stored
            // unchanged, even when FollowedUp is N.
            var newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                DriverNo = driverNo.Trim(),
                MedicalCondition = dto.MedicalCondition.Value,
                LastReportDate = dto.LastReportDate ?? DateTime.Today,
                FollowUpDate = dto.FollowUpDate,
                FollowedUp = dto.FollowedUp == "Y" ? "Y" : "N",
                DateFollowedUp = dto.FollowedUp == "Y" ? (dto.DateFollowedUp ?? DateTime.Today) : dto.DateFollowedUp,
                UserCode = currentUser
            });

            return Ok(new { message = "Chronic condition record added successfully", autoNo = newId });
        }

        /// <summary>
        /// Replaces the editable fields of one record; USERCODE keeps the value set when the record
        /// was entered.
        /// </summary>
        [HttpPut("{driverNo}/medical-conditions/{autoNo}")]
        public async Task<IActionResult> UpdateDriverMedicalCondition(string driverNo, int autoNo, [FromBody] DriverMedicalConditionDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || autoNo <= 0)
                return BadRequest(new { error = "Driver Number and valid Record ID are required" });

            if (dto.MedicalCondition == null || dto.MedicalCondition <= 0)
                return BadRequest(new { error = "Medical condition is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                UPDATE drivermedicalcondition
                SET 
                    MEDICALCONDITION = @MedicalCondition,
                    LASTREPORTDATE = @LastReportDate,
                    FOLLOWUPDATE = @FollowUpDate,
                    FOLLOWEDUP = @FollowedUp,
                    DATEFOLLOWEDUP = @DateFollowedUp
                WHERE AUTONO = @AutoNo AND DRIVERNO = @DriverNo";

            // Here LastReportDate has no default, so an omitted date clears the stored value; the
            // follow-up date rule is the same as on insert.
            await connection.ExecuteAsync(sql, new
            {
                AutoNo = autoNo,
                DriverNo = driverNo.Trim(),
                MedicalCondition = dto.MedicalCondition.Value,
                LastReportDate = dto.LastReportDate,
                FollowUpDate = dto.FollowUpDate,
                FollowedUp = dto.FollowedUp == "Y" ? "Y" : "N",
                DateFollowedUp = dto.FollowedUp == "Y" ? (dto.DateFollowedUp ?? DateTime.Today) : dto.DateFollowedUp
            });

            return Ok(new { message = "Chronic condition record updated successfully" });
        }

        /// <summary>
        /// Deletes by AUTONO and employee number together, so an id belonging to another employee
        /// deletes nothing.
        /// </summary>
        [HttpDelete("{driverNo}/medical-conditions/{autoNo}")]
        public async Task<IActionResult> DeleteDriverMedicalCondition(string driverNo, int autoNo)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || autoNo <= 0)
                return BadRequest(new { error = "Driver Number and valid Record ID are required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = "DELETE FROM drivermedicalcondition WHERE AUTONO = @AutoNo AND DRIVERNO = @DriverNo";
            await connection.ExecuteAsync(sql, new { AutoNo = autoNo, DriverNo = driverNo.Trim() });

            return Ok(new { message = "Chronic condition record deleted successfully" });
        }

        // POST /api/employees/lookups/medical-conditions
        [HttpPost("lookups/medical-conditions")]
        public async Task<IActionResult> CreateMedicalConditionLookup([FromBody] MedicalConditionLookupDto dto)
        {
            // New condition types get an interval of 1, interval type M and CHECKVALIDATION N when
            // those are not supplied. Code and AutoNo in the response both carry the new id, so
            // callers expecting either key work.
            if (string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { error = "Description is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = @"
                INSERT INTO medicalconditions (DESCRIPTION, INTERVALS, INTERVALTYPE, CHECKVALIDATION)
                VALUES (@Description, @Intervals, @IntervalType, @CheckValidation);
                SELECT LAST_INSERT_ID();";

            var newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                Description = dto.Description.Trim(),
                Intervals = dto.Intervals ?? 1,
                IntervalType = dto.IntervalType ?? "M",
                CheckValidation = dto.CheckValidation ?? "N"
            });

            return Ok(new { message = "Medical condition added", Code = newId, AutoNo = newId, Description = dto.Description.Trim() });
        }

        // ==========================================
        // INDUCTIONS HISTORY
        // ==========================================

        [HttpGet("{driverNo}/inductions")]
        public async Task<IActionResult> GetDriverInductions(string driverNo)
        {
            // Induction history joined to inductions for its description, latest expiry first and
            // then newest id.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                SELECT 
                    di.AUTONO AS AutoNo,
                    di.DRIVERNO AS DriverNo,
                    di.INDUCTIONO AS InductionNo,
                    di.DRIVERINDUCTIONDATE AS DriverInductionDate,
                    di.DRIVERINDUCTIONEXPDATE AS DriverInductionExpDate,
                    COALESCE(i.DESCRIPTION, '') AS Description
                FROM driversinduction di
                LEFT OUTER JOIN inductions i ON i.AUTONO = di.INDUCTIONO
                WHERE di.DRIVERNO = @DriverNo
                ORDER BY di.DRIVERINDUCTIONEXPDATE DESC, di.AUTONO DESC";

            var list = await connection.QueryAsync<DriverInductionDto>(sql, new { DriverNo = driverNo.Trim() });
            return Ok(list);
        }

        /// <summary>
        /// InductionNo must be a positive id. DriverInductionDate defaults to today, and the expiry
        /// date may stay null.
        /// </summary>
        [HttpPost("{driverNo}/inductions")]
        public async Task<IActionResult> AddDriverInduction(string driverNo, [FromBody] DriverInductionDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            if (dto.InductionNo == null || dto.InductionNo <= 0)
                return BadRequest(new { error = "Induction description is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                INSERT INTO driversinduction (
                    DRIVERNO, INDUCTIONO, DRIVERINDUCTIONDATE, DRIVERINDUCTIONEXPDATE
                ) VALUES (
                    @DriverNo, @InductionNo, @DriverInductionDate, @DriverInductionExpDate
                );
                SELECT LAST_INSERT_ID();";

            var newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                DriverNo = driverNo.Trim(),
                InductionNo = dto.InductionNo.Value,
                DriverInductionDate = dto.DriverInductionDate ?? DateTime.Today,
                DriverInductionExpDate = dto.DriverInductionExpDate
            });

            return Ok(new { message = "Induction record added successfully", autoNo = newId });
        }

        /// <summary>
        /// The update writes both dates exactly as sent, so an omitted date becomes NULL.
        /// </summary>
        [HttpPut("{driverNo}/inductions/{autoNo}")]
        public async Task<IActionResult> UpdateDriverInduction(string driverNo, int autoNo, [FromBody] DriverInductionDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || autoNo <= 0)
                return BadRequest(new { error = "Driver Number and valid Record ID are required" });

            if (dto.InductionNo == null || dto.InductionNo <= 0)
                return BadRequest(new { error = "Induction description is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                UPDATE driversinduction
                SET 
                    INDUCTIONO = @InductionNo,
                    DRIVERINDUCTIONDATE = @DriverInductionDate,
                    DRIVERINDUCTIONEXPDATE = @DriverInductionExpDate
                WHERE AUTONO = @AutoNo AND DRIVERNO = @DriverNo";

            await connection.ExecuteAsync(sql, new
            {
                AutoNo = autoNo,
                DriverNo = driverNo.Trim(),
                InductionNo = dto.InductionNo.Value,
                DriverInductionDate = dto.DriverInductionDate,
                DriverInductionExpDate = dto.DriverInductionExpDate
            });

            return Ok(new { message = "Induction record updated successfully" });
        }

        /// <summary>
        /// Deletes by id and employee together; an unmatched pair still returns 200.
        /// </summary>
        [HttpDelete("{driverNo}/inductions/{autoNo}")]
        public async Task<IActionResult> DeleteDriverInduction(string driverNo, int autoNo)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || autoNo <= 0)
                return BadRequest(new { error = "Driver Number and valid Record ID are required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = "DELETE FROM driversinduction WHERE AUTONO = @AutoNo AND DRIVERNO = @DriverNo";
            await connection.ExecuteAsync(sql, new { AutoNo = autoNo, DriverNo = driverNo.Trim() });

            return Ok(new { message = "Induction record deleted successfully" });
        }

        // POST /api/employees/lookups/inductions
        [HttpPost("lookups/inductions")]
        public async Task<IActionResult> CreateInductionLookup([FromBody] InductionLookupDto dto)
        {
            // New induction types are inserted with MANDITORY and SUSPENDED both N, so they pass
            // the not-suspended filter in GetLookups straight away.
            if (string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { error = "Description is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = @"
                INSERT INTO inductions (DESCRIPTION, MANDITORY, SUSPENDED)
                VALUES (@Description, 'N', 'N');
                SELECT LAST_INSERT_ID();";

            var newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                Description = dto.Description.Trim()
            });

            return Ok(new { message = "Induction added", Code = newId, AutoNo = newId, Description = dto.Description.Trim() });
        }

        // ==========================================
        // DRIVER MEDICALS HISTORY
        // ==========================================

        [HttpGet("{driverNo}/medicals")]
        public async Task<IActionResult> GetDriverMedicals(string driverNo)
        {
            // Medical history joined to medicals for its description; a NULL REPORTUNTILEXP is
            // returned as N, ordered by latest expiry and then newest id.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                SELECT 
                    m1.AUTONO AS AutoNo,
                    m1.DRIVERNO AS DriverNo,
                    m1.MEDICALCODE AS MedicalCode,
                    m1.MEDICALDATE AS MedicalDate,
                    m1.MEDICALEXPDATE AS MedicalExpDate,
                    COALESCE(m1.REPORTUNTILEXP, 'N') AS ReportUntilExp,
                    COALESCE(m.DESCRIPTION, '') AS Description
                FROM drivermedicals m1
                LEFT OUTER JOIN medicals m ON m.CODE = m1.MEDICALCODE
                WHERE m1.DRIVERNO = @DriverNo
                ORDER BY m1.MEDICALEXPDATE DESC, m1.AUTONO DESC";

            var list = await connection.QueryAsync<DriverMedicalDto>(sql, new { DriverNo = driverNo.Trim() });
            return Ok(list);
        }

        /// <summary>
        /// Adds a medical record; when an expiry date is sent it is also written to
        /// drivers.DRIVERMEDICALEXPDATE.
        /// </summary>
        [HttpPost("{driverNo}/medicals")]
        public async Task<IActionResult> AddDriverMedical(string driverNo, [FromBody] DriverMedicalDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            if (dto.MedicalCode == null || dto.MedicalCode <= 0)
                return BadRequest(new { error = "Medical type is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                INSERT INTO drivermedicals (
                    DRIVERNO, MEDICALCODE, MEDICALDATE, MEDICALEXPDATE, REPORTUNTILEXP
                ) VALUES (
                    @DriverNo, @MedicalCode, @MedicalDate, @MedicalExpDate, @ReportUntilExp
                );
                SELECT LAST_INSERT_ID();";

            // MedicalDate defaults to today; ReportUntilExp is Y only for exactly 'Y'.
            var newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                DriverNo = driverNo.Trim(),
                MedicalCode = dto.MedicalCode.Value,
                MedicalDate = dto.MedicalDate ?? DateTime.Today,
                MedicalExpDate = dto.MedicalExpDate,
                ReportUntilExp = dto.ReportUntilExp == "Y" ? "Y" : "N"
            });

            // Update drivers' table quick access expiry date
            if (dto.MedicalExpDate != null)
            {
                // The drivers copy overwrites the stored expiry with this record's date and runs
                // only when one was sent. Errors are ignored because the medical row is already
                // saved.
                try
                {
                    await connection.ExecuteAsync("UPDATE drivers SET DRIVERMEDICALEXPDATE = @MedicalExpDate WHERE DRIVERNO = @DriverNo", new
                    {
                        MedicalExpDate = dto.MedicalExpDate,
                        DriverNo = driverNo.Trim()
                    });
                }
                catch { }
            }

            return Ok(new { message = "Medical record added successfully", autoNo = newId });
        }

        [HttpPut("{driverNo}/medicals/{autoNo}")]
        public async Task<IActionResult> UpdateDriverMedical(string driverNo, int autoNo, [FromBody] DriverMedicalDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || autoNo <= 0)
                return BadRequest(new { error = "Driver Number and valid Record ID are required" });

            if (dto.MedicalCode == null || dto.MedicalCode <= 0)
                return BadRequest(new { error = "Medical type is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                UPDATE drivermedicals
                SET 
                    MEDICALCODE = @MedicalCode,
                    MEDICALDATE = @MedicalDate,
                    MEDICALEXPDATE = @MedicalExpDate,
                    REPORTUNTILEXP = @ReportUntilExp
                WHERE AUTONO = @AutoNo AND DRIVERNO = @DriverNo";

            // Dates are written as sent, so a null MedicalDate clears the stored date.
            await connection.ExecuteAsync(sql, new
            {
                AutoNo = autoNo,
                DriverNo = driverNo.Trim(),
                MedicalCode = dto.MedicalCode.Value,
                MedicalDate = dto.MedicalDate,
                MedicalExpDate = dto.MedicalExpDate,
                ReportUntilExp = dto.ReportUntilExp == "Y" ? "Y" : "N"
            });

            // Update drivers' table quick access expiry date
            if (dto.MedicalExpDate != null)
            {
                // Same copy as in AddDriverMedical; with no expiry date the drivers column is left
                // unchanged.
                try
                {
                    await connection.ExecuteAsync("UPDATE drivers SET DRIVERMEDICALEXPDATE = @MedicalExpDate WHERE DRIVERNO = @DriverNo", new
                    {
                        MedicalExpDate = dto.MedicalExpDate,
                        DriverNo = driverNo.Trim()
                    });
                }
                catch { }
            }

            return Ok(new { message = "Medical record updated successfully" });
        }

        /// <summary>
        /// Deleting a medical record leaves drivers.DRIVERMEDICALEXPDATE as it is.
        /// </summary>
        [HttpDelete("{driverNo}/medicals/{autoNo}")]
        public async Task<IActionResult> DeleteDriverMedical(string driverNo, int autoNo)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || autoNo <= 0)
                return BadRequest(new { error = "Driver Number and valid Record ID are required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = "DELETE FROM drivermedicals WHERE AUTONO = @AutoNo AND DRIVERNO = @DriverNo";
            await connection.ExecuteAsync(sql, new { AutoNo = autoNo, DriverNo = driverNo.Trim() });

            return Ok(new { message = "Medical record deleted successfully" });
        }

        // GET /api/employees/lookups/medicals
        [HttpGet("lookups/medicals")]
        public async Task<IActionResult> GetMasterMedicals()
        {
            // Unlike the list in GetLookups, this master list includes suspended medical types so
            // they can still be edited.
            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = "SELECT CODE AS Code, DESCRIPTION AS Description, COALESCE(MANDITORY, 'N') AS Mandatory, COALESCE(SUSPENDED, 'N') AS Suspended FROM medicals ORDER BY DESCRIPTION";
            var list = await connection.QueryAsync<dynamic>(sql);
            return Ok(list);
        }

        /// <summary>
        /// The description is stored trimmed and upper-cased. Mandatory and Suspended accept y or Y
        /// after trimming; anything else, including null, becomes N.
        /// </summary>
        [HttpPost("lookups/medicals")]
        public async Task<IActionResult> CreateMedicalLookup([FromBody] MedicalLookupDto dto)
        {
            if (dto == null || string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { error = "Description is required" });

            var desc = dto.Description.Trim().ToUpper();
            var mandatory = dto.Mandatory?.Trim().ToUpper() == "Y" ? "Y" : "N";
            var suspended = dto.Suspended?.Trim().ToUpper() == "Y" ? "Y" : "N";

            using var connection = _dbConnectionFactory.CreateConnection();

            // Check for existing same description to prevent table exception
            var checkSql = "SELECT COUNT(*) FROM medicals WHERE UPPER(TRIM(DESCRIPTION)) = UPPER(@Description)";
            // Both sides are trimmed and upper-cased, so ' hearing ' clashes with a stored
            // 'HEARING'.
            var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { Description = desc });
            if (exists > 0)
                return BadRequest(new { error = "A medical type with this description already exists." });

            var insertSql = @"
                INSERT INTO medicals (DESCRIPTION, MANDITORY, SUSPENDED)
                VALUES (@Description, @Mandatory, @Suspended);
                SELECT LAST_INSERT_ID();";

            // The batched LAST_INSERT_ID() returns the new CODE, echoed as both Code and AutoNo in
            // the response.
            var newCode = await connection.ExecuteScalarAsync<int>(insertSql, new
            {
                Description = desc,
                Mandatory = mandatory,
                Suspended = suspended
            });

            return Ok(new
            {
                message = "Medical type added successfully",
                Code = newCode,
                AutoNo = newCode,
                Description = desc,
                Mandatory = mandatory,
                Suspended = suspended
            });
        }

        /// <summary>
        /// Updates the description and both flags of one medical type, with the same normalisation
        /// as on create.
        /// </summary>
        [HttpPut("lookups/medicals/{code}")]
        public async Task<IActionResult> UpdateMedicalLookup(int code, [FromBody] MedicalLookupDto dto)
        {
            if (code <= 0 || dto == null || string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { error = "Valid Code and Description are required" });

            var desc = dto.Description.Trim().ToUpper();
            var mandatory = dto.Mandatory?.Trim().ToUpper() == "Y" ? "Y" : "N";
            var suspended = dto.Suspended?.Trim().ToUpper() == "Y" ? "Y" : "N";

            using var connection = _dbConnectionFactory.CreateConnection();

            // Check if description is already used by ANOTHER medical type
            var checkSql = "SELECT COUNT(*) FROM medicals WHERE UPPER(TRIM(DESCRIPTION)) = UPPER(@Description) AND CODE != @Code";
            // CODE != @Code keeps a type from clashing with its own current description.
            var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { Description = desc, Code = code });
            if (exists > 0)
                return BadRequest(new { error = "Another medical type with this description already exists." });

            var updateSql = "UPDATE medicals SET DESCRIPTION = @Description, MANDITORY = @Mandatory, SUSPENDED = @Suspended WHERE CODE = @Code";
            var rows = await connection.ExecuteAsync(updateSql, new
            {
                Description = desc,
                Mandatory = mandatory,
                Suspended = suspended,
                Code = code
            });

            // Zero affected rows is treated as an unknown code and answered with 404.
            if (rows == 0)
                return NotFound(new { error = "Medical type not found" });

            return Ok(new { message = "Medical type updated successfully", Code = code, Description = desc, Mandatory = mandatory, Suspended = suspended });
        }

        /// <summary>
        /// Deletion is refused while any drivermedicals row references the code, and the message
        /// reports that count.
        /// </summary>
        [HttpDelete("lookups/medicals/{code}")]
        public async Task<IActionResult> DeleteMedicalLookup(int code)
        {
            if (code <= 0)
                return BadRequest(new { error = "Valid Code is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            // Check if used in drivermedicals table
            var checkUsageSql = "SELECT COUNT(*) FROM drivermedicals WHERE MEDICALCODE = @Code";
            var usage = await connection.ExecuteScalarAsync<int>(checkUsageSql, new { Code = code });
            if (usage > 0)
                return BadRequest(new { error = $"Cannot delete medical type because it is currently assigned to {usage} employee medical record(s)." });

            var deleteSql = "DELETE FROM medicals WHERE CODE = @Code";
            var rows = await connection.ExecuteAsync(deleteSql, new { Code = code });
            if (rows == 0)
                return NotFound(new { error = "Medical type not found" });

            return Ok(new { message = "Medical type deleted successfully", Code = code });
        }

        // ==========================================
        // DRIVER TRAINING HISTORY
        // ==========================================

        [HttpGet("{driverNo}/training")]
        public async Task<IActionResult> GetDriverTraining(string driverNo)
        {
            // Training history: a NULL TRAININGPASS comes back as N and a NULL symbol as empty,
            // newest completion first.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                SELECT 
                    dtm.AUTONO AS AutoNo,
                    dtm.DRIVERNO AS DriverNo,
                    dtm.TRAININGNO AS TrainingNo,
                    dtm.COMPLETEDATE AS CompleteDate,
                    dtm.EXPDATE AS ExpDate,
                    COALESCE(dtm.TRAININGPASS, 'N') AS TrainingPass,
                    dtm.TRAININGPERC AS TrainingPerc,
                    COALESCE(dtm.TRAININGSYMBOL, '') AS TrainingSymbol,
                    COALESCE(dt.DESCRIPTION, '') AS Description
                FROM drivertrainingmatrix dtm
                LEFT OUTER JOIN drivertraining dt ON dt.AUTONO = dtm.TRAININGNO
                WHERE dtm.DRIVERNO = @DriverNo
                ORDER BY dtm.COMPLETEDATE DESC, dtm.AUTONO DESC";

            var list = await connection.QueryAsync<DriverTrainingDto>(sql, new { DriverNo = driverNo.Trim() });
            return Ok(list);
        }

        /// <summary>
        /// TrainingNo must be positive. CompleteDate defaults to today, the percentage to 0 and the
        /// symbol to an empty trimmed string; TrainingPass is Y only for exactly 'Y'.
        /// </summary>
        [HttpPost("{driverNo}/training")]
        public async Task<IActionResult> AddDriverTraining(string driverNo, [FromBody] DriverTrainingDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            if (dto.TrainingNo == null || dto.TrainingNo <= 0)
                return BadRequest(new { error = "Training type is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                INSERT INTO drivertrainingmatrix (
                    DRIVERNO, TRAININGNO, COMPLETEDATE, EXPDATE, TRAININGPASS, TRAININGPERC, TRAININGSYMBOL
                ) VALUES (
                    @DriverNo, @TrainingNo, @CompleteDate, @ExpDate, @TrainingPass, @TrainingPerc, @TrainingSymbol
                );
                SELECT LAST_INSERT_ID();";

            var newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                DriverNo = driverNo.Trim(),
                TrainingNo = dto.TrainingNo.Value,
                CompleteDate = dto.CompleteDate ?? DateTime.Today,
                ExpDate = dto.ExpDate,
                TrainingPass = dto.TrainingPass == "Y" ? "Y" : "N",
                TrainingPerc = dto.TrainingPerc ?? 0m,
                TrainingSymbol = dto.TrainingSymbol?.Trim() ?? string.Empty
            });

            return Ok(new { message = "Training record added successfully", autoNo = newId });
        }

        /// <summary>
        /// Replaces every editable field of one training record for this employee.
        /// </summary>
        [HttpPut("{driverNo}/training/{autoNo}")]
        public async Task<IActionResult> UpdateDriverTraining(string driverNo, int autoNo, [FromBody] DriverTrainingDto dto)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || autoNo <= 0)
                return BadRequest(new { error = "Driver Number and valid Record ID are required" });

            if (dto.TrainingNo == null || dto.TrainingNo <= 0)
                return BadRequest(new { error = "Training type is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                UPDATE drivertrainingmatrix
                SET 
                    TRAININGNO = @TrainingNo,
                    COMPLETEDATE = @CompleteDate,
                    EXPDATE = @ExpDate,
                    TRAININGPASS = @TrainingPass,
                    TRAININGPERC = @TrainingPerc,
                    TRAININGSYMBOL = @TrainingSymbol
                WHERE AUTONO = @AutoNo AND DRIVERNO = @DriverNo";

            // CompleteDate is written as sent, so an omitted date clears it, while percentage and
            // symbol get the same defaults as on insert.
            await connection.ExecuteAsync(sql, new
            {
                AutoNo = autoNo,
                DriverNo = driverNo.Trim(),
                TrainingNo = dto.TrainingNo.Value,
                CompleteDate = dto.CompleteDate,
                ExpDate = dto.ExpDate,
                TrainingPass = dto.TrainingPass == "Y" ? "Y" : "N",
                TrainingPerc = dto.TrainingPerc ?? 0m,
                TrainingSymbol = dto.TrainingSymbol?.Trim() ?? string.Empty
            });

            return Ok(new { message = "Training record updated successfully" });
        }

        /// <summary>
        /// Deletes by id and employee together; an unmatched pair still returns 200.
        /// </summary>
        [HttpDelete("{driverNo}/training/{autoNo}")]
        public async Task<IActionResult> DeleteDriverTraining(string driverNo, int autoNo)
        {
            if (string.IsNullOrWhiteSpace(driverNo) || autoNo <= 0)
                return BadRequest(new { error = "Driver Number and valid Record ID are required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = "DELETE FROM drivertrainingmatrix WHERE AUTONO = @AutoNo AND DRIVERNO = @DriverNo";
            await connection.ExecuteAsync(sql, new { AutoNo = autoNo, DriverNo = driverNo.Trim() });

            return Ok(new { message = "Training record deleted successfully" });
        }

        // POST /api/employees/lookups/training
        [HttpPost("lookups/training")]
        public async Task<IActionResult> CreateTrainingLookup([FromBody] TrainingLookupDto dto)
        {
            // Training types are created with MANDITORY and SUSPENDED N, so they appear in the
            // GetLookups training list immediately.
            if (string.IsNullOrWhiteSpace(dto.Description))
                return BadRequest(new { error = "Description is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = @"
                INSERT INTO drivertraining (DESCRIPTION, MANDITORY, SUSPENDED)
                VALUES (@Description, 'N', 'N');
                SELECT LAST_INSERT_ID();";

            var newId = await connection.ExecuteScalarAsync<int>(sql, new
            {
                Description = dto.Description.Trim()
            });

            return Ok(new { message = "Training added", Code = newId, AutoNo = newId, Description = dto.Description.Trim() });
        }

        // ==========================================
        // CHANGE CODE (CASCADING UPDATE)
        // ==========================================

        // POST /api/employees/change-code
        [HttpPost("change-code")]
        public async Task<IActionResult> ChangeEmployeeCode([FromBody] ChangeEmployeeCodeRequest request)
        {
            // Renames an employee number everywhere it is stored. Both codes are trimmed, and the
            // sameness check ignores case, so changing 'ab12' to 'AB12' is refused.
            if (request == null || string.IsNullOrWhiteSpace(request.OldCode) || string.IsNullOrWhiteSpace(request.NewCode))
                return BadRequest(new { error = "Old Employee Code and New Employee Code are required." });

            var oldCode = request.OldCode.Trim();
            var newCode = request.NewCode.Trim();

            if (string.Equals(oldCode, newCode, StringComparison.OrdinalIgnoreCase))
                return BadRequest(new { error = "The new employee code cannot be the same as the current code." });

            // The user recorded with the change is the request's UserCode, else the X-User-Code or
            // X-User-Name header, else the signed-in identity name, else SYSTEM; the result is
            // trimmed.
            var userCode = (string.IsNullOrWhiteSpace(request.UserCode)
                        ? HttpContext.Request.Headers["X-User-Code"].FirstOrDefault()
                          ?? HttpContext.Request.Headers["X-User-Name"].FirstOrDefault()
                          ?? HttpContext.User?.Identity?.Name ?? "SYSTEM"
                        : request.UserCode).Trim();

            // USERCODE in empcodetracking keeps at most 10 characters.
            if (userCode.Length > 10) userCode = userCode.Substring(0, 10);

            using var connection = _dbConnectionFactory.CreateConnection();
            // The connection is opened explicitly because BeginTransaction needs an open
            // connection; Dapper would otherwise open and close it around each call.
            if (connection.State != System.Data.ConnectionState.Open)
                connection.Open();

            // 1. Validate existence of OldCode
            var checkOldSql = "SELECT DRIVERNO FROM drivers WHERE DRIVERNO = @OldCode";
            // Both existence checks run before the transaction starts: an unknown old code gives
            // 404 and a taken new code gives 400, and nothing is changed in either case.
            var oldCodeExists = await connection.QueryFirstOrDefaultAsync<string>(checkOldSql, new { OldCode = oldCode });
            if (oldCodeExists == null)
                return NotFound(new { error = $"Driver/Employee with code '{oldCode}' was not found." });

            // 2. Validate uniqueness of NewCode
            var checkNewSql = "SELECT DRIVERNO FROM drivers WHERE DRIVERNO = @NewCode";
            var newCodeExists = await connection.QueryFirstOrDefaultAsync<string>(checkNewSql, new { NewCode = newCode });
            if (newCodeExists != null)
                return BadRequest(new { error = $"Employee Code '{newCode}' is already assigned to another employee. Please choose a different code." });

            // 3. Open transaction for atomicity
            using var transaction = connection.BeginTransaction();
            // Every statement below gets the transaction, so after Commit all tables carry the new
            // code, and after Rollback the old code remains everywhere. A statement that matches
            // no rows is not an error, so tables the employee never appears in are simply left
            // alone.
            try
            {
                // STEP A: Update standard dependent module tables
                var depStandardSql = "UPDATE aiemployees SET DRIVERNO = @NewCode WHERE DRIVERNO = @OldCode";
                await connection.ExecuteAsync(depStandardSql, new { NewCode = newCode, OldCode = oldCode }, transaction);

                // Tables name the employee column differently (DRIVERNUMBER, EMPCODE, PAYNO,
                // DRIVER), so each statement names its own column.
                var depFleetSql = "UPDATE dieseltrans SET DRIVERNUMBER = @NewCode WHERE DRIVERNUMBER = @OldCode";
                await connection.ExecuteAsync(depFleetSql, new { NewCode = newCode, OldCode = oldCode }, transaction);

                var depPpeSql = "UPDATE employeeppe SET EMPCODE = @NewCode WHERE EMPCODE = @OldCode";
                await connection.ExecuteAsync(depPpeSql, new { NewCode = newCode, OldCode = oldCode }, transaction);

                var depPpeListSql = "UPDATE employeeppelist SET EMPCODE = @NewCode WHERE EMPCODE = @OldCode";
                await connection.ExecuteAsync(depPpeListSql, new { NewCode = newCode, OldCode = oldCode }, transaction);

                var depMedCondSql = "UPDATE drivermedicalcondition SET DRIVERNO = @NewCode WHERE DRIVERNO = @OldCode";
                await connection.ExecuteAsync(depMedCondSql, new { NewCode = newCode, OldCode = oldCode }, transaction);

                var depMedicalsSql = "UPDATE drivermedicals SET DRIVERNO = @NewCode WHERE DRIVERNO = @OldCode";
                await connection.ExecuteAsync(depMedicalsSql, new { NewCode = newCode, OldCode = oldCode }, transaction);

                // STEP B: Update primary drivers/employees table
                var depDriversSql = "UPDATE drivers SET DRIVERNO = @NewCode WHERE DRIVERNO = @OldCode";
                // The drivers row itself is renamed after the first dependent tables and before
                // the tracking table.
                await connection.ExecuteAsync(depDriversSql, new { NewCode = newCode, OldCode = oldCode }, transaction);

                // STEP C: Audit Trail Update & Log
                var trackingUpdateSql = "UPDATE empcodetracking SET CURREMPNO = @NewCode WHERE CURREMPNO = @OldCode";
                // Tracking rows that point at the old code move to the new one before the new pair
                // is logged. After an earlier change A to B (CURR B, OLD A), changing B to C turns
                // that row into (C, A) and adds (C, B), so GetEmpCodeTracking for C lists both.
                await connection.ExecuteAsync(trackingUpdateSql, new { NewCode = newCode, OldCode = oldCode }, transaction);

                var trackingInsertSql = @"INSERT INTO empcodetracking (CURREMPNO, OLDEMPNO, USERCODE, DATECHANGED)
                      VALUES (@NewCode, @OldCode, @UserCode, NOW())";
                // DATECHANGED comes from the database server's NOW(), not from the web server
                // clock.
                await connection.ExecuteAsync(trackingInsertSql, new { NewCode = newCode, OldCode = oldCode, UserCode = userCode }, transaction);

                // Update remaining employee-related tables
                var remainingTableStatements = new string[]
                {
                    "UPDATE driverscounelling SET DRIVERNO = @NewCode WHERE DRIVERNO = @OldCode",
                    "UPDATE drivershours SET PAYNO = @NewCode WHERE PAYNO = @OldCode",
                    "UPDATE driversworkhours SET DRIVERNO = @NewCode WHERE DRIVERNO = @OldCode",
                    "UPDATE driversinduction SET DRIVERNO = @NewCode WHERE DRIVERNO = @OldCode",
                    "UPDATE driverswarnings SET DRIVERNO = @NewCode WHERE DRIVERNO = @OldCode",
                    "UPDATE drivertrainingmatrix SET DRIVERNO = @NewCode WHERE DRIVERNO = @OldCode",
                    "UPDATE loadcons SET DRIVER = @NewCode WHERE DRIVER = @OldCode",
                    "UPDATE loadconshist SET DRIVER = @NewCode WHERE DRIVER = @OldCode",
                    "UPDATE scancsdrivers SET EMPCODE = @NewCode WHERE EMPCODE = @OldCode",
                    "UPDATE empaddsites SET EMPCODE = @NewCode WHERE EMPCODE = @OldCode",
                    "UPDATE employeeplanner SET EMPCODE = @NewCode WHERE EMPCODE = @OldCode",
                    "UPDATE empaddtypes SET EMPCODE = @NewCode WHERE EMPCODE = @OldCode",
                    "UPDATE driverslicpdp SET DRIVERNO = @NewCode WHERE DRIVERNO = @OldCode"
                };

                // The remaining statements run in array order inside the same transaction; a new
                // table that stores the employee code needs its UPDATE added to this array.
                foreach (var tableStatement in remainingTableStatements)
                {
                    await connection.ExecuteAsync(tableStatement, new { NewCode = newCode, OldCode = oldCode }, transaction);
                }

                // The audit entry is written after Commit, with the old code as the before value
                // and the new code as the after value.
                transaction.Commit();

                // Trigger audit trail service logging after successful DB commit
                await _auditService.LogAsync(
                    "Driver",
                    newCode,
                    "CHANGE_CODE",
                    HttpContext,
                    new { OldCode = oldCode },
                    new { NewCode = newCode },
                    $"Employee code changed from '{oldCode}' to '{newCode}'. Cascaded across all 21 connected modules.");

                return Ok(new { message = $"Employee Code successfully updated from '{oldCode}' to '{newCode}'.", oldCode = oldCode, newCode = newCode });
            }
            catch (Exception ex)
            {
                // A failing statement rolls everything back and answers 500 with the exception
                // message.
                transaction.Rollback();
                return StatusCode(500, new { error = "Failed to change employee code: " + ex.Message });
            }
        }

        // GET /api/employees/{driverNo}/code-tracking
        [HttpGet("{driverNo}/code-tracking")]
        public async Task<IActionResult> GetEmpCodeTracking(string driverNo)
        {
            // Returns tracking rows where the code is either the current or an old number, so the
            // history is found from either end; newest change first.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                SELECT 
                    AUTONO AS AutoNo,
                    CURREMPNO AS CurrEmpNo,
                    OLDEMPNO AS OldEmpNo,
                    USERCODE AS UserCode,
                    DATECHANGED AS DateChanged
                FROM empcodetracking
                WHERE CURREMPNO = @DriverNo OR OLDEMPNO = @DriverNo
                ORDER BY DATECHANGED DESC, AUTONO DESC";

            var list = await connection.QueryAsync<EmpCodeTrackingDto>(sql, new { DriverNo = driverNo.Trim() });
            return Ok(list);
        }

        // GET /api/employees/{driverNo}/planner
        [HttpGet("{driverNo}/planner")]
        public async Task<IActionResult> GetEmployeePlanner(string driverNo)
        {
            // Planner bookings for the employee with text resolved by sub-selects: plandesc from
            // plantype, typedesc chosen by plantype (0 medicals by code, 1 drivertraining, 2
            // inductions, 3 medicalconditions, 4 to 6 fixed labels, any other value NULL), and
            // user codes turned into names through workemail.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = @"
                SELECT ep.*,
                  (SELECT pt.description FROM plantype pt WHERE pt.autono = ep.plantype) AS plandesc,
                  CASE ep.plantype
                    WHEN 0 THEN (SELECT m.description FROM medicals m WHERE m.code = ep.devtype)
                    WHEN 1 THEN (SELECT t.description FROM drivertraining t WHERE t.autono = ep.devtype)
                    WHEN 2 THEN (SELECT i.description FROM inductions i WHERE i.autono = ep.devtype)
                    WHEN 3 THEN (SELECT md.description FROM medicalconditions md WHERE md.autono = ep.devtype)
                    WHEN 4 THEN 'PDP'
                    WHEN 5 THEN 'LICENSE'
                    WHEN 6 THEN 'PASSPORT/WORKSPERMIT'
                  END AS typedesc,
                  (SELECT bc.description FROM bookingscancel bc WHERE bc.autono = ep.canceltype) AS canceldesc,
                  (SELECT br.description FROM bookingsrebook br WHERE br.autono = ep.rebooktype) AS rebookdesc,
                  (SELECT w1.slnname FROM workemail w1 WHERE w1.slncode = ep.bookinguser) AS bookuser,
                  (SELECT w2.slnname FROM workemail w2 WHERE w2.slncode = ep.confirmuser) AS confirmuser,
                  (SELECT w3.slnname FROM workemail w3 WHERE w3.slncode = ep.completeduser) AS completeuser,
                  (SELECT w4.slnname FROM workemail w4 WHERE w4.slncode = ep.rebookuser) AS rebookuser,
                  (SELECT w5.slnname FROM workemail w5 WHERE w5.slncode = ep.canceluser) AS canceluser
                FROM employeeplanner ep
                LEFT OUTER JOIN drivers d ON d.driverno = ep.empcode
                WHERE ep.empcode = @DriverNo
                ORDER BY ep.bookingdate DESC, plandesc";

            // Rows stay dynamic so every ep.* column passes through without a model class.
            var data = await connection.QueryAsync<dynamic>(sql, new { DriverNo = driverNo.Trim() });
            return Ok(data);
        }

        // GET /api/employees/{driverNo}/scanned-documents?scanType=X
        [HttpGet("{driverNo}/scanned-documents")]
        public async Task<IActionResult> GetDriverScannedDocuments(string driverNo, [FromQuery] int? scanType = null)
        {
            // scanType narrows the list only when supplied; the added fragment is a fixed string
            // and the value still travels as @ScanType.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver Number is required" });

            using var connection = _dbConnectionFactory.CreateConnection();

            // The file bytes are not returned; HasFile is 1 when the FILENAME column holds any
            // content, which is where UploadScannedDocument stores the bytes.
            var sql = @"
                SELECT 
                    AUTONO AS AutoNo,
                    SCANTYPE AS ScanType,
                    EMPCODE AS EmpCode,
                    LINKNO AS LinkNo,
                    SCANDATE AS ScanDate,
                    FILEDISPLAYNAME AS FileDisplayName,
                    (CASE WHEN FILENAME IS NOT NULL AND LENGTH(FILENAME) > 0 THEN 1 ELSE 0 END) AS HasFile
                FROM scancsdrivers
                WHERE EMPCODE = @DriverNo " + (scanType.HasValue ? "AND SCANTYPE = @ScanType " : "") + @"
                ORDER BY SCANDATE DESC, AUTONO DESC";

            var list = await connection.QueryAsync<DriverScannedDocDto>(sql, new { DriverNo = driverNo.Trim(), ScanType = scanType });
            return Ok(list);
        }

        // POST /api/employees/{driverNo}/scanned-documents/upload
        [HttpPost("{driverNo}/scanned-documents/upload")]
        public async Task<IActionResult> UploadScannedDocument(string driverNo, [FromForm] IFormFile file, [FromForm] int scanType, [FromForm] int? linkNo)
        {
            // Stores an uploaded file both as a scancsdrivers row and in document storage; the
            // three checks reject a blank number, an empty file and a scan type below 1.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver number is required." });

            if (file == null || file.Length == 0)
                return BadRequest(new { error = "No file was uploaded or file is empty." });

            if (scanType <= 0)
                return BadRequest(new { error = "Valid scan type is required." });

            // The stored extension comes from the client's file name; a name without one gets
            // .pdf, so 'scan' becomes a .pdf while 'id.JPG' keeps .JPG.
            var ext = Path.GetExtension(file.FileName);
            if (string.IsNullOrWhiteSpace(ext))
                ext = ".pdf";
            if (!ext.StartsWith("."))
                ext = "." + ext;

            byte[] fileBytes;
            // The whole file is read into memory once, and the same byte array feeds both the
            // database row and the storage service.
            using (var ms = new MemoryStream())
            {
                await file.CopyToAsync(ms);
                fileBytes = ms.ToArray();
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                connection.Open();

            // Reads the scan settings from the first companyinfo row; QueryFirstOrDefault gives
            // null when that table is empty.
            var companySql = @"
                SELECT usenewscan, basescanfolder, WEBSERVERSCANAPI 
                FROM companyinfo LIMIT 1";
            var companyOptions = await connection.QueryFirstOrDefaultAsync<dynamic>(companySql);

            bool useNewScan = companyOptions != null && string.Equals((string)companyOptions.usenewscan, "Y", StringComparison.OrdinalIgnoreCase);
            string basePhysicalFolder = companyOptions != null ? (string)companyOptions.basescanfolder : null;

            var insertSql = @"
                INSERT INTO scancsdrivers (
                    SCANTYPE, EMPCODE, LINKNO, SCANDATE, FILEDISPLAYNAME, FILENAME
                ) VALUES (
                    @ScanType, @EmpCode, @LinkNo, @ScanDate, @TempName, @FileNameBlob
                );
                SELECT LAST_INSERT_ID();";

            // The row is first inserted under the client's file name so that its AUTONO exists;
            // LAST_INSERT_ID() in the same batch returns it.
            var autoNo = await connection.ExecuteScalarAsync<int>(insertSql, new
            {
                ScanType = scanType,
                EmpCode = driverNo.Trim(),
                LinkNo = linkNo,
                ScanDate = DateTime.Now,
                TempName = file.FileName,
                FileNameBlob = fileBytes
            });

            // The final name is the record id plus the extension: AUTONO 4812 with .pdf gives
            // '4812.pdf'. This replaces the client's name as the display name.
            var finalFileName = $"{autoNo}{ext}";

            var updateSql = @"
                UPDATE scancsdrivers 
                SET FILEDISPLAYNAME = @FinalFileName,
                    FILENAME = @FileNameBlob
                WHERE AUTONO = @AutoNo";
            // The row is rewritten with the final display name, the same name the storage upload
            // below is given.
            await connection.ExecuteAsync(updateSql, new
            {
                FinalFileName = finalFileName,
                FileNameBlob = fileBytes,
                AutoNo = autoNo
            });

            // Upload to document storage organized by driver number
            await _driverDocStorage.UploadDriverDocumentAsync(autoNo, driverNo.Trim(), finalFileName, fileBytes);

            // fileName and fileDisplayName both carry the same final name, and autoNo is the id
            // the download and delete routes expect.
            return Ok(new
            {
                autoNo = autoNo,
                scanType = scanType,
                empCode = driverNo.Trim(),
                linkNo = linkNo,
                fileName = finalFileName,
                fileDisplayName = finalFileName,
                message = $"File '{finalFileName}' uploaded successfully to FTP and database."
            });
        }

        // GET /api/employees/scanned-documents/{autoNo}/file
        // GET /api/employees/scanned-documents/{autoNo}/pdf
        [HttpGet("scanned-documents/{autoNo}/file")]
        [HttpGet("scanned-documents/{autoNo}/pdf")]
        public async Task<IActionResult> GetScannedDocumentPdf(int autoNo)
        {
            // Both routes serve the same content; the /pdf route does not force PDF, since the
            // content type still follows the stored name.
            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                SELECT AUTONO, SCANTYPE, EMPCODE, LINKNO, SCANDATE, FILEDISPLAYNAME, FILENAME
                FROM scancsdrivers
                WHERE AUTONO = @AutoNo";

            var doc = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { AutoNo = autoNo });
            if (doc == null)
                return NotFound(new { error = $"Scanned document with ID {autoNo} was not found." });

            // A missing display name becomes doc_{id}.pdf, and a name with no dot gets .pdf
            // appended, so '4812' becomes '4812.pdf'; names with another extension keep it.
            string displayName = ((string)doc.FILEDISPLAYNAME) ?? $"doc_{autoNo}.pdf";
            if (!displayName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) &&
                !displayName.Contains("."))
            {
                displayName += ".pdf";
            }

            var driverNo = (string)doc.EMPCODE;

            byte[]? persistedBlob = null;
            // The database copy is handed to the storage service along with the name: a byte[]
            // column value is used directly, and a non-blank string value is converted to its
            // UTF-8 bytes.
            var rawBlob = doc.FILENAME;
            if (rawBlob is byte[] blobArr)
                persistedBlob = blobArr;
            else if (rawBlob is string base64 && !string.IsNullOrWhiteSpace(base64))
                persistedBlob = System.Text.Encoding.UTF8.GetBytes(base64);

            // The storage service decides where the content comes from; null or empty content
            // gives 404.
            var bytes = await _driverDocStorage.DownloadDriverDocumentAsync(autoNo, driverNo, displayName, persistedBlob);
            if (bytes == null || bytes.Length == 0)
                return NotFound(new { error = "Document content is empty or not found on FTP, disk, or database." });

            // The content type follows the extension: .jpg and .jpeg give image/jpeg, .png gives
            // image/png, .doc and .docx give application/msword, and every other name, including
            // unknown types, is served as application/pdf.
            var contentType = "application/pdf";
            if (displayName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || displayName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                contentType = "image/jpeg";
            else if (displayName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                contentType = "image/png";
            else if (displayName.EndsWith(".doc", StringComparison.OrdinalIgnoreCase) || displayName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
                contentType = "application/msword";

            // inline asks the browser to show the file rather than download it, under the stored
            // display name.
            Response.Headers["Content-Disposition"] = $"inline; filename=\"{displayName}\"";
            return File(bytes, contentType);
        }

        // DELETE /api/employees/scanned-documents/{autoNo}
        [HttpDelete("scanned-documents/{autoNo:int}")]
        public async Task<IActionResult> DeleteScannedDocument(int autoNo)
        {
            // Permission check for deleting employee documents
            bool canDelete = await Talnomex.Dashboard.Backend.Services.UserPermissionHelper.CanDeleteDocumentsAsync(Request, _dbConnectionFactory);
            // The permission helper reads the request and the database; a denial returns 403
            // before the record is looked up or anything is removed.
            if (!canDelete)
            {
                return StatusCode(403, new { error = "You do not have permission to delete employee documents. Please contact an administrator." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                SELECT AUTONO, EMPCODE, FILEDISPLAYNAME
                FROM scancsdrivers
                WHERE AUTONO = @AutoNo";

            // An unknown id gives 404 without touching storage.
            var doc = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { AutoNo = autoNo });
            if (doc == null)
                return NotFound(new { error = $"Scanned document #{autoNo} not found." });

            var driverNo = (string)doc.EMPCODE;
            var displayName = (string)doc.FILEDISPLAYNAME;

            // Delete file from document storage
            await _driverDocStorage.DeleteDriverDocumentAsync(autoNo, driverNo, displayName);

            // The stored file is removed first and then the row; if the storage call throws, the
            // row stays in place.
            await connection.ExecuteAsync("DELETE FROM scancsdrivers WHERE AUTONO = @AutoNo", new { AutoNo = autoNo });

            // The audit entry is keyed by table name and id, with no before or after values.
            await _auditService.LogAsync(
                "scancsdrivers",
                autoNo.ToString(),
                "DELETE",
                HttpContext,
                null,
                null,
                $"Deleted scanned document #{autoNo} from FTP and scancsdrivers");

            return Ok(new { message = $"Scanned document #{autoNo} deleted successfully." });
        }

        // GET /api/employees/{driverNo}/sms-messages
        [HttpGet("{driverNo}/sms-messages")]
        public async Task<IActionResult> GetDriverSmsMessages(string driverNo)
        {
            // Reads the employee's SMS log, newest first by date, then time, then id.
            if (string.IsNullOrWhiteSpace(driverNo))
                return BadRequest(new { error = "Driver number is required." });

            using var connection = _dbConnectionFactory.CreateConnection();

            var sql = @"
                SELECT 
                    smslogNO AS SmsLogNo,
                    DRIVERNO AS DriverNo,
                    SMSDATE AS SmsDate,
                    SMSTIME AS SmsTime,
                    DRIVERCELL AS DriverCell,
                    SMSMESSAGE AS SmsMessage,
                    USERCODE AS UserCode,
                    SENDCELLPHONE AS SendCellPhone,
                    SLNNAME AS SlnName
                FROM smslog
                WHERE DRIVERNO = @DriverNo
                ORDER BY SMSDATE DESC, SMSTIME DESC, smslogNO DESC";

            // If the query fails, the error is written to the console and the same query is
            // retried against SMSLOG in capitals; if that also fails, an empty list is returned
            // with 200, so the employee screen still loads.
            try
            {
                var list = await connection.QueryAsync<DriverSmsLogDto>(sql, new { DriverNo = driverNo.Trim() });
                return Ok(list);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetDriverSmsMessages] Error querying smslog: {ex.Message}");
                // Fallback alternative check for capitalized table inside Linux/MariaDB strict case-sensitive setting
                try
                {
                    var altSql = @"
                        SELECT 
                            smslogNO AS SmsLogNo,
                            DRIVERNO AS DriverNo,
                            SMSDATE AS SmsDate,
                            SMSTIME AS SmsTime,
                            DRIVERCELL AS DriverCell,
                            SMSMESSAGE AS SmsMessage,
                            USERCODE AS UserCode,
                            SENDCELLPHONE AS SendCellPhone,
                            SLNNAME AS SlnName
                        FROM SMSLOG
                        WHERE DRIVERNO = @DriverNo
                        ORDER BY SMSDATE DESC, SMSTIME DESC, smslogNO DESC";
                    var list = await connection.QueryAsync<DriverSmsLogDto>(altSql, new { DriverNo = driverNo.Trim() });
                    return Ok(list);
                }
                catch
                {
                    return Ok(new List<DriverSmsLogDto>());
                }
            }
        }
    }
}
