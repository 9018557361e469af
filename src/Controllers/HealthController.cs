/*
 * Reports database health on an anonymous GET by running SELECT 1 and SELECT DATABASE() on a
 * connection from DbConnectionFactory, returning 200 with the schema name and a pass or fail flag,
 * or 500 with the exception message if either query throws.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [AllowAnonymous]
    public class HealthController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;

        public HealthController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        [HttpGet]
        public async Task<IActionResult> GetHealth()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Query is marked Passed only when the scalar is exactly 1; a different value that
                // does not throw still returns 200 with Status Healthy.
                var result = await connection.ExecuteScalarAsync<int>("SELECT 1");
                // DATABASE() yields the current default schema name, or null when the connection
                // has none selected.
                var dbName = await connection.ExecuteScalarAsync<string>("SELECT DATABASE()");

                return Ok(new
                {
                    Status = "Healthy",
                    Database = "Connected",
                    DatabaseName = dbName,
                    Query = result == 1 ? "Passed" : "Failed",
                    Timestamp = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new
                {
                    Status = "Unhealthy",
                    Database = "Disconnected",
                    Error = ex.Message,
                    Timestamp = DateTime.UtcNow
                });
            }
        }
    }
}
