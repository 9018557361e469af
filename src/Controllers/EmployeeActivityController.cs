/*
 * Serves a REST API over the employeeactivity table, where each row records a driver, a vehicle, a
 * company, start and end dates and odometer readings. Dapper runs the SQL on a connection that
 * each action opens and disposes itself. The list action builds its filters, sort and paging into
 * one multi-statement batch and reads four result sets from it in order. Create and update return
 * their response by calling GetActivityById, so callers get the same joined driver and company
 * names as a read. Update and delete load the existing row first, both to answer 404 and to pass
 * the old values to the audit log, which is written after the change succeeds.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// The primary constructor takes the connection factory and audit service, and every action
    /// uses them directly; the class keeps no other state.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class EmployeeActivityController(DbConnectionFactory dbConnectionFactory, IAuditService auditService) : ControllerBase
    {
        // GET api/EmployeeActivity
        [HttpGet]
        public async Task<IActionResult> GetActivities(
            [FromQuery] string? search = null, 
            [FromQuery] string? regNo = null, 
            [FromQuery] string? driverNo = null, 
            [FromQuery] string? driverName = null, 
            [FromQuery] string filterType = "open", 
            [FromQuery] int page = 1, 
            [FromQuery] int pageSize = 25, 
            [FromQuery] string sortBy = "AUTONO", 
            [FromQuery] string sortDirection = "DESC")
        {
            // Out-of-range paging values are replaced rather than rejected: page below 1 becomes
            // 1, and a pageSize outside 1..500 falls back to 25, not to the nearest bound, so
            // pageSize=1000 gives 25.
            if (page < 1) page = 1;
            if (pageSize < 1 || pageSize > 500) pageSize = 25;
            // For example, page 3 with pageSize 25 skips 50 rows.
            int offset = (page - 1) * pageSize;

            using var connection = dbConnectionFactory.CreateConnection();

            // Only fixed SQL fragments go into whereClauses; every user-supplied value is bound
            // through parameters.
            var whereClauses = new List<string>();
            var parameters = new DynamicParameters();

            // A NULL COMPLETED counts as open. Any filterType other than open or completed, such
            // as all, adds no completion filter.
            if (string.Equals(filterType, "open", StringComparison.OrdinalIgnoreCase))
            {
                whereClauses.Add("COALESCE(ea.COMPLETED, 'N') != 'Y'");
            }
            else if (string.Equals(filterType, "completed", StringComparison.OrdinalIgnoreCase))
            {
                whereClauses.Add("COALESCE(ea.COMPLETED, 'N') = 'Y'");
            }

            // The registration number must match exactly once it is trimmed, unlike the name and
            // search filters, which use LIKE.
            if (!string.IsNullOrWhiteSpace(regNo))
            {
                whereClauses.Add("ea.REGNO = @RegNo");
                parameters.Add("RegNo", regNo.Trim());
            }

            if (!string.IsNullOrWhiteSpace(driverNo))
            {
                whereClauses.Add("ea.EMPLOYEENO = @DriverNo");
                parameters.Add("DriverNo", driverNo.Trim());
            }

            // The value is wrapped in % for a substring match, and the one parameter is reused
            // across all three driver name columns.
            if (!string.IsNullOrWhiteSpace(driverName))
            {
                whereClauses.Add("(d.FULLNAMES LIKE @DriverNameLike OR d.DRIVERNAMES LIKE @DriverNameLike OR d.DRIVERSURENAME LIKE @DriverNameLike)");
                parameters.Add("DriverNameLike", $"%{driverName.Trim()}%");
            }

            // The single pattern is compared with seven columns. The ORs are kept inside
            // parentheses so the search joins the other filters with AND.
            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchPattern = $"%{search.Trim()}%";
                whereClauses.Add(@"(
                    ea.EMPLOYEENO LIKE @Search 
                    OR ea.REGNO LIKE @Search 
                    OR ea.CRNUMBER LIKE @Search 
                    OR d.FULLNAMES LIKE @Search 
                    OR d.DRIVERNAMES LIKE @Search 
                    OR d.DRIVERSURENAME LIKE @Search 
                    OR s.CRNAME LIKE @Search)");
                parameters.Add("Search", searchPattern);
            }

            // With no filters, whereSql is empty and the query has no WHERE at all.
            string whereSql = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";

            // Column names cannot be bound as parameters, so sortBy is mapped through this fixed
            // switch before it is interpolated. Null or unknown values sort by ea.AUTONO.
            // DriverName and CompanyName refer to the computed aliases in the SELECT list.
            string sortColumn = sortBy?.ToUpperInvariant() switch
            {
                "AUTONO" => "ea.AUTONO",
                "EMPLOYEENO" => "ea.EMPLOYEENO",
                "DRIVERNAME" => "DriverName",
                "REGNO" => "ea.REGNO",
                "CRNUMBER" => "ea.CRNUMBER",
                "COMPANYNAME" => "CompanyName",
                "STARTDATE" => "ea.STARTDATE",
                "STARTKILOS" => "ea.STARTKILOS",
                "COMPLETED" => "ea.COMPLETED",
                "ENDDATE" => "ea.ENDDATE",
                "ENDKILOS" => "ea.ENDKILOS",
                _ => "ea.AUTONO"
            };

            // Only ASC, in any case, sorts ascending; anything else, including null, becomes DESC.
            string sqlDir = string.Equals(sortDirection, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

            // The batch returns four result sets in order: the page of rows, the filtered total
            // using the same joins and WHERE, then the open and completed counts across the whole
            // table with no filters. The reads below depend on that order.
            string sql = $@"
                SELECT 
                    ea.AUTONO AS AutoNo,
                    COALESCE(ea.EMPLOYEENO, '') AS EmployeeNo,
                    COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(COALESCE(d.DRIVERNAMES, ''), ' ', COALESCE(d.DRIVERSURENAME, '')), ea.EMPLOYEENO, '') AS DriverName,
                    COALESCE(ea.REGNO, '') AS RegNo,
                    COALESCE(ea.CRNUMBER, '') AS CrNumber,
                    COALESCE(NULLIF(TRIM(s.CRNAME), ''), d.CRNAME, '') AS CompanyName,
                    ea.STARTDATE AS StartDate,
                    COALESCE(ea.STARTKILOS, 0) AS StartKilos,
                    COALESCE(ea.COMPLETED, 'N') AS Completed,
                    ea.ENDDATE AS EndDate,
                    COALESCE(ea.ENDKILOS, 0) AS EndKilos
                FROM employeeactivity ea
                LEFT JOIN drivers d ON ea.EMPLOYEENO = d.DRIVERNO
                LEFT JOIN subgeneralinfo s ON ea.CRNUMBER = s.CRNUMBER
                {whereSql}
                ORDER BY {sortColumn} {sqlDir}
                LIMIT @Limit OFFSET @Offset;

                SELECT COUNT(*) 
                FROM employeeactivity ea
                LEFT JOIN drivers d ON ea.EMPLOYEENO = d.DRIVERNO
                LEFT JOIN subgeneralinfo s ON ea.CRNUMBER = s.CRNUMBER
                {whereSql};

                SELECT COUNT(*) FROM employeeactivity WHERE COALESCE(COMPLETED, 'N') != 'Y';
                SELECT COUNT(*) FROM employeeactivity WHERE COALESCE(COMPLETED, 'N') = 'Y';
            ";

            // These are added after the SQL is built. For example, page 2 with pageSize 25 gives
            // LIMIT 25 OFFSET 25.
            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", offset);

            using var multi = await connection.QueryMultipleAsync(sql, parameters);

            // COUNT(*) always returns one row, so each ReadFirstAsync has a value to read.
            var items = (await multi.ReadAsync<EmployeeActivity>()).ToList();
            var totalCount = await multi.ReadFirstAsync<int>();
            var openCount = await multi.ReadFirstAsync<int>();
            var completedCount = await multi.ReadFirstAsync<int>();

            // Page and PageSize echo the clamped values, not the raw query string.
            return Ok(new EmployeeActivityPagedResponse
            {
                Items = items,
                TotalCount = totalCount,
                OpenCount = openCount,
                CompletedCount = completedCount,
                Page = page,
                PageSize = pageSize
            });
        }

        // GET api/EmployeeActivity/{id}
        [HttpGet("{id:int}")]
        public async Task<IActionResult> GetActivityById(int id)
        {
            // The SELECT list matches the list query, so a single record has the same shape as a
            // list item. Create and update also call this method to build their responses.
            using var connection = dbConnectionFactory.CreateConnection();

            const string sql = @"
                SELECT 
                    ea.AUTONO AS AutoNo,
                    COALESCE(ea.EMPLOYEENO, '') AS EmployeeNo,
                    COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(COALESCE(d.DRIVERNAMES, ''), ' ', COALESCE(d.DRIVERSURENAME, '')), ea.EMPLOYEENO, '') AS DriverName,
                    COALESCE(ea.REGNO, '') AS RegNo,
                    COALESCE(ea.CRNUMBER, '') AS CrNumber,
                    COALESCE(NULLIF(TRIM(s.CRNAME), ''), d.CRNAME, '') AS CompanyName,
                    ea.STARTDATE AS StartDate,
                    COALESCE(ea.STARTKILOS, 0) AS StartKilos,
                    COALESCE(ea.COMPLETED, 'N') AS Completed,
                    ea.ENDDATE AS EndDate,
                    COALESCE(ea.ENDKILOS, 0) AS EndKilos
                FROM employeeactivity ea
                LEFT JOIN drivers d ON ea.EMPLOYEENO = d.DRIVERNO
                LEFT JOIN subgeneralinfo s ON ea.CRNUMBER = s.CRNUMBER
                WHERE ea.AUTONO = @Id;";

            var result = await connection.QueryFirstOrDefaultAsync<EmployeeActivity>(sql, new { Id = id });
            // No matching AUTONO gives null, which becomes a 404 with a message.
            if (result == null)
            {
                return NotFound(new { message = $"Employee activity record #{id} not found." });
            }

            return Ok(result);
        }

        // GET api/EmployeeActivity/lookup-options
        [HttpGet("lookup-options")]
        public async Task<IActionResult> GetLookupOptions()
        {
            // The three lookup queries run one after another on this one connection, and none of
            // them takes parameters.
            using var connection = dbConnectionFactory.CreateConnection();

            // Drivers whose DRIVERSUSPENDED is NULL count as active and are included.
            const string driversSql = @"
                SELECT 
                    d.DRIVERNO AS DriverNo,
                    COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(COALESCE(d.DRIVERNAMES, ''), ' ', COALESCE(d.DRIVERSURENAME, ''))) AS DriverName,
                    COALESCE(d.CRNUMBER, '') AS CrNumber,
                    COALESCE(d.CRNAME, s.CRNAME, '') AS CrName
                FROM drivers d
                LEFT JOIN subgeneralinfo s ON d.CRNUMBER = s.CRNUMBER
                WHERE COALESCE(d.DRIVERSUSPENDED, 'N') != 'Y'
                ORDER BY DriverName ASC;";

            // Vehicles need a registration that is not blank once trimmed, and suspended ones are
            // left out.
            const string vehiclesSql = @"
                SELECT 
                    COALESCE(REGISTRATIONO, '') AS RegNo,
                    COALESCE(FLEETNO, '') AS FleetNo,
                    COALESCE(CRNUMBER, '') AS CrNumber,
                    COALESCE(CURRENTKILOS, 0) AS CurrentKilos
                FROM truckinfo
                WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                  AND REGISTRATIONO IS NOT NULL 
                  AND TRIM(REGISTRATIONO) != ''
                ORDER BY FLEETNO ASC, REGISTRATIONO ASC;";

            // SUBTYPES is matched as number 0, string '0' or NULL. DISTINCT removes repeated
            // number and name pairs.
            const string companiesSql = @"
                SELECT DISTINCT
                    COALESCE(CRNUMBER, '') AS CrNumber,
                    COALESCE(NULLIF(TRIM(CRNAME), ''), CRNUMBER, '') AS CrName
                FROM subgeneralinfo
                WHERE (SUBTYPES = 0 OR SUBTYPES = '0' OR SUBTYPES IS NULL)
                  AND CRNUMBER IS NOT NULL 
                  AND TRIM(CRNUMBER) != ''
                ORDER BY CrName ASC, CrNumber ASC;";

            var drivers = (await connection.QueryAsync<DriverLookupItem>(driversSql)).ToList();
            var vehicles = (await connection.QueryAsync<VehicleLookupItem>(vehiclesSql)).ToList();
            var companies = (await connection.QueryAsync<CompanyLookupItem>(companiesSql)).ToList();

            // Ensure default Own Fleet (999999) exists in dropdown
            if (!companies.Any(c => c.CrNumber == "999999"))
            {
                // Own Fleet is used when companyinfo's first row has a blank or NULL name, and,
                // through ??, when the table has no rows. The entry is inserted at index 0, so it
                // comes first in spite of the name ordering.
                var defaultCompanyName = await connection.QueryFirstOrDefaultAsync<string>("SELECT COALESCE(NULLIF(TRIM(companyname), ''), 'Own Fleet') FROM companyinfo LIMIT 1") ?? "Own Fleet";
                companies.Insert(0, new CompanyLookupItem { CrNumber = "999999", CrName = defaultCompanyName });
            }

            var result = new EmployeeActivityLookupDto
            {
                Drivers = drivers,
                Vehicles = vehicles,
                Companies = companies
            };

            return Ok(result);
        }

        // POST api/EmployeeActivity
        [HttpPost]
        public async Task<IActionResult> CreateActivity([FromBody] EmployeeActivitySaveRequest request)
        {
            // The checks run in order, and the first one that fails returns 400 with its message.
            if (request == null)
            {
                return BadRequest(new { message = "Invalid request payload." });
            }

            if (string.IsNullOrWhiteSpace(request.EmployeeNo))
            {
                return BadRequest(new { message = "Driver / Employee is required." });
            }

            if (request.StartDate == null)
            {
                return BadRequest(new { message = "Start Date & Time is required." });
            }

            // Only Y, in any case, marks the record completed; null or any other value stores N.
            var completed = string.Equals(request.Completed, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

            using var connection = dbConnectionFactory.CreateConnection();

            // LAST_INSERT_ID runs in the same batch on the same connection, so ExecuteScalarAsync
            // reads the AUTONO generated by this insert.
            const string insertSql = @"
                INSERT INTO employeeactivity (
                    EMPLOYEENO,
                    REGNO,
                    CRNUMBER,
                    STARTDATE,
                    STARTKILOS,
                    COMPLETED,
                    ENDDATE,
                    ENDKILOS
                ) VALUES (
                    @EmployeeNo,
                    @RegNo,
                    @CrNumber,
                    @StartDate,
                    @StartKilos,
                    @Completed,
                    @EndDate,
                    @EndKilos
                );
                SELECT LAST_INSERT_ID();";

            // A missing RegNo or CrNumber is stored as an empty string, not NULL. End values are
            // kept only for completed records: Completed N with EndKilos 5000 stores EndDate NULL
            // and EndKilos 0. The audit call below receives this same object.
            var parameters = new
            {
                EmployeeNo = request.EmployeeNo.Trim(),
                RegNo = (request.RegNo ?? string.Empty).Trim(),
                CrNumber = (request.CrNumber ?? string.Empty).Trim(),
                StartDate = request.StartDate.Value,
                StartKilos = request.StartKilos,
                Completed = completed,
                EndDate = completed == "Y" ? request.EndDate : null,
                EndKilos = completed == "Y" ? request.EndKilos : 0
            };

            var newId = await connection.ExecuteScalarAsync<int>(insertSql, parameters);

            // Audit logging
            await auditService.LogAsync(
                entityName: "employeeactivity",
                entityId: newId.ToString(),
                action: "CREATE",
                httpContext: HttpContext,
                preChangeValues: null,
                postChangeValues: parameters,
                details: $"Created Employee Activity #{newId} for driver {request.EmployeeNo}, vehicle {request.RegNo}"
            );

            // The response comes from re-reading the new row, so it includes the joined driver and
            // company names.
            return await GetActivityById(newId);
        }

        // PUT api/EmployeeActivity/{id}
        [HttpPut("{id:int}")]
        public async Task<IActionResult> UpdateActivity(int id, [FromBody] EmployeeActivitySaveRequest request)
        {
            if (request == null)
            {
                return BadRequest(new { message = "Invalid request payload." });
            }

            if (string.IsNullOrWhiteSpace(request.EmployeeNo))
            {
                return BadRequest(new { message = "Driver / Employee is required." });
            }

            if (request.StartDate == null)
            {
                return BadRequest(new { message = "Start Date & Time is required." });
            }

            using var connection = dbConnectionFactory.CreateConnection();

            // Fetch existing for old values audit
            const string oldSql = "SELECT * FROM employeeactivity WHERE AUTONO = @Id;";
            // The whole row is read as dynamic so it can be passed to the audit log as the
            // pre-change values and its COMPLETED column read by name.
            var oldData = await connection.QueryFirstOrDefaultAsync<dynamic>(oldSql, new { Id = id });
            if (oldData == null)
            {
                return NotFound(new { message = $"Employee activity record #{id} not found." });
            }

            // A completed record is locked, and any update to it gets 400, even one that changes
            // other fields. Delete does not check this, so completed rows can still be removed.
            var currentCompleted = (string?)oldData.COMPLETED;
            if (string.Equals(currentCompleted, "Y", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { message = "Cannot edit an activity log that has been marked as completed." });
            }

            // This uses the same rule as create, so an update can mark a record completed, which
            // then blocks further edits.
            var completed = string.Equals(request.Completed, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

            const string updateSql = @"
                UPDATE employeeactivity 
                SET 
                    EMPLOYEENO = @EmployeeNo,
                    REGNO = @RegNo,
                    CRNUMBER = @CrNumber,
                    STARTDATE = @StartDate,
                    STARTKILOS = @StartKilos,
                    COMPLETED = @Completed,
                    ENDDATE = @EndDate,
                    ENDKILOS = @EndKilos
                WHERE AUTONO = @Id;";

            // The same trimming and end-value rules as create apply, so sending Completed N clears
            // any end date and sets end kilos to 0.
            var parameters = new
            {
                Id = id,
                EmployeeNo = request.EmployeeNo.Trim(),
                RegNo = (request.RegNo ?? string.Empty).Trim(),
                CrNumber = (request.CrNumber ?? string.Empty).Trim(),
                StartDate = request.StartDate.Value,
                StartKilos = request.StartKilos,
                Completed = completed,
                EndDate = completed == "Y" ? request.EndDate : null,
                EndKilos = completed == "Y" ? request.EndKilos : 0
            };

            // The affected row count is not checked; the row's existence was confirmed by the read
            // above.
            await connection.ExecuteAsync(updateSql, parameters);

            // Audit logging
            await auditService.LogAsync(
                "employeeactivity",
                id.ToString(),
                "UPDATE",
                HttpContext,
                oldData,
                parameters,
                $"Updated Employee Activity #{id}"
            );

            // The updated row is re-read, so the response matches a GET of the same id.
            return await GetActivityById(id);
        }

        // DELETE api/EmployeeActivity/{id}
        [HttpDelete("{id:int}")]
        public async Task<IActionResult> DeleteActivity(int id)
        {
            using var connection = dbConnectionFactory.CreateConnection();

            const string oldSql = "SELECT * FROM employeeactivity WHERE AUTONO = @Id;";
            // The row is loaded before deleting, both to return 404 for an unknown id and to
            // record its values in the audit log.
            var oldData = await connection.QueryFirstOrDefaultAsync<dynamic>(oldSql, new { Id = id });
            if (oldData == null)
            {
                return NotFound(new { message = $"Employee activity record #{id} not found." });
            }

            const string deleteSql = "DELETE FROM employeeactivity WHERE AUTONO = @Id;";
            // The row was found just above, so this statement targets an existing AUTONO.
            await connection.ExecuteAsync(deleteSql, new { Id = id });

            // Audit logging
            await auditService.LogAsync(
                "employeeactivity",
                id.ToString(),
                "DELETE",
                HttpContext,
                oldData,
                null,
                $"Deleted Employee Activity #{id}"
            );

            // A success response carries only a flag and a message, not the deleted record.
            return Ok(new { success = true, message = $"Employee activity record #{id} deleted successfully." });
        }
    }
}
