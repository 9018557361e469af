/*
 * Exposes warranty terms stored in main_waranties over HTTP: list, fetch one, create, update, flip
 * suspension, and a delete that is always refused. Each action opens and disposes its own
 * connection from the factory and runs parameterized SQL through Dapper. The write actions go
 * through the audit service after the database statement succeeds and before responding. Create
 * and update apply the same validation and normalization of the description, duration, period and
 * suspended flag. Reads replace NULL columns with defaults so every returned DTO has values, and
 * any exception inside the try blocks becomes a 500 carrying the exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class WarrantiesController : ControllerBase
    {
        /// <summary>
        /// Only the factory is kept, not a connection, so each request works on its own connection
        /// that the using declaration closes at the end of the action.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Receives one entry per successful create, update or toggle, tagged with entity name
        /// "WarrantyTerm" and the code as a string.
        /// </summary>
        private readonly IAuditService _auditService;

        public WarrantiesController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// Returns every row, suspended ones included, sorted by the raw DESCRIPTION column. NULL
        /// ITotal becomes 0, NULL IPeriod becomes 2 and NULL Suspended becomes "N". An empty table
        /// yields 200 with an empty array.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetWarranties()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                var results = await connection.QueryAsync<WarrantyDto>(@"
                    SELECT 
                        CODE AS Code,
                        COALESCE(DESCRIPTION, '') AS Description,
                        COALESCE(ITOTAL, 0) AS ITotal,
                        COALESCE(IPERIOD, 2) AS IPeriod,
                        COALESCE(SUSPENDED, 'N') AS Suspended
                    FROM main_waranties
                    ORDER BY DESCRIPTION ASC;");

                return Ok(results);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve warranty terms", details = ex.Message });
            }
        }

        /// <summary>
        /// The int constraint means a non-numeric code does not match this route at all, so this
        /// action only sees integer codes.
        /// </summary>
        [HttpGet("{code:int}")]
        public async Task<IActionResult> GetWarrantyByCode(int code)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                var result = await connection.QueryFirstOrDefaultAsync<WarrantyDto>(@"
                    SELECT 
                        CODE AS Code,
                        COALESCE(DESCRIPTION, '') AS Description,
                        COALESCE(ITOTAL, 0) AS ITotal,
                        COALESCE(IPERIOD, 2) AS IPeriod,
                        COALESCE(SUSPENDED, 'N') AS Suspended
                    FROM main_waranties
                    WHERE CODE = @Code;",
                    new { Code = code });

                if (result == null)
                {
                    return NotFound(new { message = $"Warranty term with code {code} not found." });
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to retrieve warranty term", details = ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> CreateWarranty([FromBody] SaveWarrantyRequest request)
        {
            // Rejects null, empty or whitespace-only descriptions before any other check runs or a
            // connection is opened.
            if (string.IsNullOrWhiteSpace(request.Description))
            {
                return BadRequest(new { message = "Warranty Description is required." });
            }

            // The length limit applies after trimming and uppercasing, so "  Two Years  " is
            // stored as "TWO YEARS" and counts as 9 characters.
            var cleanDescription = request.Description.Trim().ToUpper();
            if (cleanDescription.Length > 30)
            {
                return BadRequest(new { message = "Warranty Description cannot exceed 30 characters." });
            }

            if (request.ITotal < 0)
            {
                return BadRequest(new { message = "Time duration value must be 0 or greater." });
            }

            // The accepted range 0 to 3 is the same set of values that WarrantyDto.PeriodText maps
            // to a unit name.
            if (request.IPeriod < 0 || request.IPeriod > 3)
            {
                return BadRequest(new { message = "Period must be 0 (Days), 1 (Weeks), 2 (Months), or 3 (Years)." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Only "Y" or "true", in any letter case and after trimming, give "Y". Null, "N",
                // "yes", "1" or any other text give "N", so " True " is stored as "Y".
                var suspended = string.Equals(request.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(request.Suspended?.Trim(), "true", StringComparison.OrdinalIgnoreCase)
                                ? "Y"
                                : "N";

                // The INSERT and LAST_INSERT_ID run as one command on the same connection, so the
                // scalar returned is the CODE the database generated for this row. CODE is never
                // supplied by the caller.
                var newCode = await connection.ExecuteScalarAsync<int>(@"
                    INSERT INTO main_waranties (DESCRIPTION, ITOTAL, IPERIOD, SUSPENDED)
                    VALUES (@Description, @ITotal, @IPeriod, @Suspended);
                    SELECT LAST_INSERT_ID();", new
                {
                    Description = cleanDescription,
                    request.ITotal,
                    request.IPeriod,
                    Suspended = suspended
                });

                // A create has no earlier state, so only post-change values are logged.
                await _auditService.LogAsync(
                    entityName: "WarrantyTerm",
                    entityId: newCode.ToString(),
                    action: "CREATE",
                    httpContext: HttpContext,
                    postChangeValues: new { Code = newCode, Description = cleanDescription, request.ITotal, request.IPeriod, Suspended = suspended },
                    details: $"Created Warranty Term #{newCode} '{cleanDescription}' ({request.ITotal} period {request.IPeriod}, Suspended: {suspended})."
                );

                // The response echoes the normalized values that were written rather than
                // re-reading the row.
                return Ok(new { Code = newCode, Description = cleanDescription, request.ITotal, request.IPeriod, Suspended = suspended, message = "Warranty term created successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to create warranty term", details = ex.Message });
            }
        }

        [HttpPut("{code:int}")]
        public async Task<IActionResult> UpdateWarranty(int code, [FromBody] SaveWarrantyRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Description))
            {
                return BadRequest(new { message = "Warranty Description is required." });
            }

            var cleanDescription = request.Description.Trim().ToUpper();
            if (cleanDescription.Length > 30)
            {
                return BadRequest(new { message = "Warranty Description cannot exceed 30 characters." });
            }

            if (request.ITotal < 0)
            {
                return BadRequest(new { message = "Time duration value must be 0 or greater." });
            }

            if (request.IPeriod < 0 || request.IPeriod > 3)
            {
                return BadRequest(new { message = "Period must be 0 (Days), 1 (Weeks), 2 (Months), or 3 (Years)." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Reads the raw columns without COALESCE into a dynamic row. The row serves both
                // the 404 check and the audit pre-image, so NULLs appear as they are in the audit
                // record.
                var existing = await connection.QueryFirstOrDefaultAsync(
                    "SELECT CODE AS Code, DESCRIPTION AS Description, ITOTAL AS ITotal, IPERIOD AS IPeriod, SUSPENDED AS Suspended FROM main_waranties WHERE CODE = @Code;",
                    new { Code = code });

                if (existing == null)
                {
                    return NotFound(new { message = $"Warranty term with code {code} not found." });
                }

                var suspended = string.Equals(request.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(request.Suspended?.Trim(), "true", StringComparison.OrdinalIgnoreCase)
                                ? "Y"
                                : "N";

                // Overwrites all four editable columns. The code in the route only selects the row
                // and is never changed.
                await connection.ExecuteAsync(@"
                    UPDATE main_waranties
                    SET DESCRIPTION = @Description,
                        ITOTAL = @ITotal,
                        IPERIOD = @IPeriod,
                        SUSPENDED = @Suspended
                    WHERE CODE = @Code;", new
                {
                    Code = code,
                    Description = cleanDescription,
                    request.ITotal,
                    request.IPeriod,
                    Suspended = suspended
                });

                await _auditService.LogAsync(
                    entityName: "WarrantyTerm",
                    entityId: code.ToString(),
                    action: "UPDATE",
                    httpContext: HttpContext,
                    preChangeValues: existing,
                    postChangeValues: new { Code = code, Description = cleanDescription, request.ITotal, request.IPeriod, Suspended = suspended },
                    details: $"Updated Warranty Term #{code} '{cleanDescription}' ({request.ITotal} period {request.IPeriod}, Suspended: {suspended})."
                );

                return Ok(new { Code = code, Description = cleanDescription, request.ITotal, request.IPeriod, Suspended = suspended, message = "Warranty term updated successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to update warranty term", details = ex.Message });
            }
        }

        /// <summary>
        /// Flips the stored flag without a request body. The new value is worked out in SQL from
        /// what is in the row, not supplied by the caller.
        /// </summary>
        [HttpPatch("{code:int}/toggle-suspend")]
        public async Task<IActionResult> ToggleSuspend(int code)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Captures the old flag and the description for the audit entry before the row is
                // changed.
                var existing = await connection.QueryFirstOrDefaultAsync(
                    "SELECT CODE AS Code, DESCRIPTION AS Description, SUSPENDED AS Suspended FROM main_waranties WHERE CODE = @Code;",
                    new { Code = code });

                if (existing == null)
                {
                    return NotFound(new { message = $"Warranty term with code {code} not found." });
                }

                // The UPDATE and the SELECT go as one batch. The CASE treats NULL as "N", so NULL
                // becomes "Y", "Y" becomes "N" and any other value becomes "Y". The scalar is the
                // first column of the SELECT's result, or null if no row came back.
                var newStatus = await connection.ExecuteScalarAsync<string>(@"
                    UPDATE main_waranties
                    SET SUSPENDED = CASE WHEN COALESCE(SUSPENDED, 'N') = 'Y' THEN 'N' ELSE 'Y' END
                    WHERE CODE = @Code;
                    SELECT COALESCE(SUSPENDED, 'N') FROM main_waranties WHERE CODE = @Code;",
                    new { Code = code });

                // Covers a row that disappears between the pre-read and the batch, when the SELECT
                // finds nothing.
                if (newStatus == null)
                {
                    return NotFound(new { message = $"Warranty term with code {code} not found." });
                }

                // The pre-image is cast to string because existing is dynamic and may hold NULL.
                // In that case the audit shows null before and "Y" after.
                await _auditService.LogAsync(
                    entityName: "WarrantyTerm",
                    entityId: code.ToString(),
                    action: "UPDATE",
                    httpContext: HttpContext,
                    preChangeValues: new { Suspended = (string)existing.Suspended },
                    postChangeValues: new { Suspended = newStatus },
                    details: $"Toggled status of Warranty Term #{code} '{existing.Description}' to {(newStatus == "Y" ? "SUSPENDED" : "ACTIVE")}."
                );

                // The message follows the value read back from the database, not the value that
                // was expected.
                return Ok(new { Code = code, Suspended = newStatus, message = newStatus == "Y" ? "Warranty term suspended." : "Warranty term activated." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to toggle warranty term status", details = ex.Message });
            }
        }

        /// <summary>
        /// Never touches the database: every delete request gets 400 pointing the caller to
        /// suspension instead.
        /// </summary>
        [HttpDelete("{code:int}")]
        public IActionResult DeleteWarranty(int code)
        {
            return BadRequest(new { message = "Warranty terms cannot be deleted because they are referenced across inventory items and stock records. Please suspend the warranty term instead." });
        }

        /// <summary>
        /// Shape returned by both GET actions. Besides the stored columns, it carries two read-only
        /// properties derived from ITotal and IPeriod.
        /// </summary>
        public class WarrantyDto
        {
            public int Code { get; set; }
            public string Description { get; set; } = string.Empty;
            public int ITotal { get; set; }
            public int IPeriod { get; set; }
            public string Suspended { get; set; } = "N";

            public string PeriodText
            {
                get
                {
                    // Any value outside 0 to 3 falls back to "Months", matching the default of 2
                    // that the SQL substitutes for NULL.
                    return IPeriod switch
                    {
                        0 => "Days",
                        1 => "Weeks",
                        2 => "Months",
                        3 => "Years",
                        _ => "Months"
                    };
                }
            }

            /// <summary>
            /// For example, ITotal 18 with IPeriod 1 gives "18 Weeks", and ITotal 2 with IPeriod 7
            /// gives "2 Months".
            /// </summary>
            public string TermDisplay => $"{ITotal} {PeriodText}";
        }

        /// <summary>
        /// Body for both create and update. An omitted ITotal binds as 0, and an omitted Suspended
        /// stays null and is normalized to "N".
        /// </summary>
        public class SaveWarrantyRequest
        {
            public string Description { get; set; }
            public int ITotal { get; set; }
            /// <summary>
            /// When the body leaves out the period, it defaults to 2, which PeriodText shows as
            /// Months.
            /// </summary>
            public int IPeriod { get; set; } = 2;
            public string Suspended { get; set; }
        }
    }
}
