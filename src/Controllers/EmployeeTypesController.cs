/*
 * Provides list, create, update and delete over the employeetypes table through Dapper. Each
 * action opens and disposes its own connection from the injected factory, so no connection or
 * state is shared between requests. Descriptions are trimmed and upper-cased before any check or
 * write, and duplicates are found case-insensitively against trimmed stored values. Deletion is
 * refused while any row in drivers or empaddtypes still refers to the code. Any exception is
 * turned into a 500 response whose message includes the exception text.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class EmployeeTypesController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;

        public EmployeeTypesController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        [HttpGet]
        public async Task<IActionResult> GetEmployeeTypes()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // The columns are aliased so that each dynamic row Dapper returns exposes Code and
                // Description, sorted by description.
                const string sql = "SELECT CODE AS Code, DESCRIPTION AS Description FROM employeetypes ORDER BY Description";
                var results = await connection.QueryAsync(sql);
                return Ok(results);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error retrieving employee types: " + ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> CreateEmployeeType([FromBody] EmployeeTypeMasterDto dto)
        {
            try
            {
                // A null body or a description that is empty or whitespace-only is rejected before
                // a connection is opened.
                if (dto == null || string.IsNullOrWhiteSpace(dto.Description)) 
                    return BadRequest(new { message = "Description is required." });

                // For example, "  driver " becomes "DRIVER"; ToUpper uses the current culture.
                var desc = dto.Description.Trim().ToUpper();
                using var connection = _dbConnectionFactory.CreateConnection();

                // Check for duplicate
                var existingCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM employeetypes WHERE UPPER(TRIM(DESCRIPTION)) = UPPER(@Description)", new { Description = desc });
                // The stored value is trimmed and both sides are upper-cased, so an existing "
                // Driver" blocks a new "DRIVER".
                if (existingCount > 0) return BadRequest(new { message = "An employee type with this description already exists." });

                // LAST_INSERT_ID() is MySQL's per-connection value, so running it in the same
                // batch on the same connection returns the CODE generated by this insert; the
                // INSERT yields no result set, so ExecuteScalar reads the SELECT's value.
                const string sql = @"
                    INSERT INTO employeetypes (DESCRIPTION)
                    VALUES (@Description);
                    SELECT LAST_INSERT_ID();";
                var newId = await connection.ExecuteScalarAsync<int>(sql, new { Description = desc });

                return Ok(new { message = "Employee type created successfully", code = newId, description = desc });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error creating employee type: " + ex.Message });
            }
        }

        [HttpPut("{code}")]
        public async Task<IActionResult> UpdateEmployeeType(int code, [FromBody] EmployeeTypeMasterDto dto)
        {
            try
            {
                // Code comes from the route and must be positive; any Code in the body is ignored.
                if (code <= 0 || dto == null || string.IsNullOrWhiteSpace(dto.Description))
                    return BadRequest(new { message = "Valid Code and Description are required." });

                var desc = dto.Description.Trim().ToUpper();
                using var connection = _dbConnectionFactory.CreateConnection();

                // Check for duplicate on a DIFFERENT record
                var existingCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM employeetypes WHERE UPPER(TRIM(DESCRIPTION)) = UPPER(@Description) AND CODE != @Code", new { Description = desc, Code = code });
                // Excluding the row's own code lets a type keep its description, for example a
                // case-only change from "Driver" to "DRIVER", without being reported as a
                // duplicate.
                if (existingCount > 0) return BadRequest(new { message = "Another employee type with this description already exists." });

                const string sql = "UPDATE employeetypes SET DESCRIPTION = @Description WHERE CODE = @Code";
                var rows = await connection.ExecuteAsync(sql, new { Description = desc, Code = code });

                // The duplicate check passes for a code that does not exist, so a missing record
                // is only detected here, from the affected-row count.
                if (rows == 0) return NotFound(new { message = "Employee type not found." });

                return Ok(new { message = "Employee type updated successfully", code, description = desc });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error updating employee type: " + ex.Message });
            }
        }

        [HttpDelete("{code}")]
        public async Task<IActionResult> DeleteEmployeeType(int code)
        {
            try
            {
                // Zero or negative codes are rejected before any database work.
                if (code <= 0)
                    return BadRequest(new { message = "Valid Code is required." });
                    
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Business Logic: Check if being used by drivers
                var driverCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM drivers WHERE EMPLOYEETYPE = @Code", new { Code = code });
                var extEmployeeCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM empaddtypes WHERE EMPTYPE = @Code", new { Code = code });
                
                // Either table holding a reference blocks the delete; for example, 2 drivers and 1
                // empaddtypes row give the message "currently assigned to 3 employee record(s)".
                if (driverCount > 0 || extEmployeeCount > 0)
                {
                    int total = driverCount + extEmployeeCount;
                    return BadRequest(new { message = $"Cannot delete employee type '{code}' because it is currently assigned to {total} employee record(s)." });
                }

                const string sql = "DELETE FROM employeetypes WHERE CODE = @Code";
                var rows = await connection.ExecuteAsync(sql, new { Code = code });

                // A zero affected-row count means no employeetypes row had this code, even though
                // the reference checks above passed.
                if (rows == 0) return NotFound(new { message = "Employee type not found." });

                return Ok(new { message = "Employee type deleted successfully", code });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error deleting employee type: " + ex.Message });
            }
        }

        /// <summary>
        /// Inside this controller the simple name EmployeeTypeMasterDto resolves to this nested
        /// class, so the create and update bodies bind to it rather than to the namespace-level
        /// class of the same shape; its Code property is never read by the actions.
        /// </summary>
        public class EmployeeTypeMasterDto
        {
            public int? Code { get; set; }
            public string Description { get; set; } = string.Empty;
        }
    }
}
