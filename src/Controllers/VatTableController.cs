/*
 * Exposes create, read, update and delete endpoints over the vattable table, where each row holds
 * a VAT percentage with optional start and end dates. Every action opens its own MySQL connection
 * from the DefaultConnection string, runs parameterized SQL through Dapper and maps the outcome to
 * an HTTP result. The percentage value identifies a row: Create refuses a percentage already
 * present, and Update and Delete find their row by the percentage in the route. Any exception
 * becomes a 500 response carrying the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using System.Data;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using Dapper;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class VatTableController : ControllerBase
    {
        private readonly IConfiguration _configuration;

        public VatTableController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Returns a new, unopened connection on each call. Dapper opens it for the query, and the
        /// caller's using block disposes it, so no connection is shared between requests.
        /// </summary>
        private IDbConnection CreateConnection()
        {
            var connectionString = _configuration.GetConnectionString("DefaultConnection");
            return new MySqlConnection(connectionString);
        }

        // GET: api/vattable
        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                using var conn = CreateConnection();
                // Newest start dates come first, and rows sharing a start date list the higher
                // percentage first. In MySQL, rows with a NULL STARTDATE sort last under this
                // descending order.
                var sql = @"SELECT VATPERC, STARTDATE, ENDATE FROM vattable ORDER BY STARTDATE DESC, VATPERC DESC";
                // Dapper maps each column onto the VatTable property with the same name, ignoring
                // case.
                var records = await conn.QueryAsync<VatTable>(sql);
                return Ok(records);
            }
            catch (Exception ex)
            {
                // The exception text is appended to the error, so the client sees the underlying
                // database message.
                return StatusCode(500, new { error = "Failed to load VAT percentages: " + ex.Message });
            }
        }

        // POST: api/vattable
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] VatTableDto dto)
        {
            // A null body is rejected with 400 before any database work.
            if (dto == null) return BadRequest(new { error = "Invalid VAT data." });

            try
            {
                using var conn = CreateConnection();
                
                // Prevent duplicates
                var checkSql = "SELECT COUNT(*) FROM vattable WHERE VATPERC = @VatPerc";
                // COUNT(*) always yields one row, so the result is how many rows already hold this
                // percentage. For example, submitting 21 when a 21 row exists returns 409, and 0
                // lets the insert go ahead.
                var exists = await conn.QueryFirstOrDefaultAsync<int>(checkSql, new { VatPerc = dto.vatPerc });
                
                if (exists > 0)
                {
                    return Conflict(new { error = $"A VAT record with {dto.vatPerc}% already exists." });
                }

                // A blank date string, or one DateTime.TryParse cannot read under the current
                // culture, leaves the value null. It is then written as NULL instead of failing
                // the request.
                DateTime? parsedStartDate = null;
                if (!string.IsNullOrWhiteSpace(dto.startDate) && DateTime.TryParse(dto.startDate, out var sd))
                    parsedStartDate = sd;

                DateTime? parsedEndDate = null;
                if (!string.IsNullOrWhiteSpace(dto.endDate) && DateTime.TryParse(dto.endDate, out var ed))
                    parsedEndDate = ed;

                var insertSql = @"INSERT INTO vattable (VATPERC, STARTDATE, ENDATE)
                            VALUES (@VatPerc, @StartDate, @EndDate)";
                            
                await conn.ExecuteAsync(insertSql, new { VatPerc = dto.vatPerc, StartDate = parsedStartDate, EndDate = parsedEndDate });
                return Ok(new { success = true, message = "VAT percentage created successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to create VAT record: " + ex.Message });
            }
        }

        // PUT: api/vattable/{vatPerc}
        [HttpPut("{vatPerc}")]
        public async Task<IActionResult> Update(decimal vatPerc, [FromBody] VatTableDto dto)
        {
            if (dto == null) return BadRequest(new { error = "Invalid VAT data." });

            try
            {
                using var conn = CreateConnection();

                DateTime? parsedStartDate = null;
                if (!string.IsNullOrWhiteSpace(dto.startDate) && DateTime.TryParse(dto.startDate, out var sd))
                    parsedStartDate = sd;

                DateTime? parsedEndDate = null;
                if (!string.IsNullOrWhiteSpace(dto.endDate) && DateTime.TryParse(dto.endDate, out var ed))
                    parsedEndDate = ed;

                // Only the dates change. The route percentage picks the row and any vatPerc in the
                // body is ignored, so this endpoint cannot change a row's percentage.
                var updateSql = @"UPDATE vattable 
                            SET STARTDATE = @StartDate, ENDATE = @EndDate
                            WHERE VATPERC = @VatPerc";

                var rows = await conn.ExecuteAsync(updateSql, new { VatPerc = vatPerc, StartDate = parsedStartDate, EndDate = parsedEndDate });
                // ExecuteAsync returns the affected row count. Zero means no row had that
                // percentage, which is reported as 404.
                if (rows == 0)
                {
                    return NotFound(new { error = $"VAT percentage {vatPerc}% was not found." });
                }
                return Ok(new { success = true, message = "VAT percentage updated successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to update VAT record: " + ex.Message });
            }
        }

        // DELETE: api/vattable/{vatPerc}
        [HttpDelete("{vatPerc}")]
        public async Task<IActionResult> Delete(decimal vatPerc)
        {
            try
            {
                using var conn = CreateConnection();
                var deleteSql = "DELETE FROM vattable WHERE VATPERC = @VatPerc";
                
                // Removes every row whose VATPERC equals the route value and returns how many were
                // removed. Zero becomes a 404.
                var rows = await conn.ExecuteAsync(deleteSql, new { VatPerc = vatPerc });
                
                if (rows == 0)
                {
                    return NotFound(new { error = $"VAT percentage {vatPerc}% was not found." });
                }
                return Ok(new { success = true, message = "VAT percentage deleted successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to delete VAT record: " + ex.Message });
            }
        }
    }
}
