/*
 * Serves lookup lists for fuel reports: each action opens a connection from the factory, runs a
 * fixed Dapper query and returns the rows as LookupItemDto items sorted by description. Both
 * routes apply, so every action answers under api/FuelReports and api/fuel-reports.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Security.Claims;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Route("api/fuel-reports")]
    public partial class FuelReportsController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;

        /// <summary>
        /// Dependency injection uses this constructor; the constructor taking the configuration
        /// runs first, then the services are stored.
        /// </summary>
        [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
        public FuelReportsController(DbConnectionFactory dbConnectionFactory, IAuditService auditService, ISupplyDataService supplyDataService, ILogger<FuelReportsController> logger, IConfiguration config) : this(config)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _supplyDataService = supplyDataService;
            _logger = logger;
        }

        [HttpGet("operations")]
        public async Task<IActionResult> GetOperations()
        {
            // The connection is disposed when the action returns, after the awaited query
            // finishes.
            using var connection = _dbConnectionFactory.CreateConnection();
            // COALESCE counts a NULL SUSPENDED as active, since comparing NULL with != would drop
            // those rows.
            const string query = @"
                SELECT CODE AS Code, DESCRIPTION AS Description 
                FROM vehgroups 
                WHERE COALESCE(SUSPENDED, 'N') != 'Y' 
                ORDER BY Description ASC";
            var result = await connection.QueryAsync<LookupItemDto>(query);
            return Ok(result);
        }

        [HttpGet("employee-types")]
        public async Task<IActionResult> GetEmployeeTypes()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // Code is cast to text before mapping, and unlike operations no suspension filter
            // applies.
            const string query = @"
                SELECT CAST(CODE AS CHAR) AS Code, DESCRIPTION AS Description 
                FROM employeetypes 
                ORDER BY Description ASC";
            var result = await connection.QueryAsync<LookupItemDto>(query);
            return Ok(result);
        }
    }
}
