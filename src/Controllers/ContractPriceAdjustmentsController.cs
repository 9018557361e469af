/*
 * Lists, over HTTP GET, the customers that still have an open contract, querying the database
 * through Dapper on a connection from the injected factory.
 */
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class ContractPriceAdjustmentsController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;

        public ContractPriceAdjustmentsController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        [HttpGet("customers")]
        public async Task<IActionResult> GetCustomers()
        {
            // The connection is disposed when the method returns, after the query finishes.
            using var connection = _dbConnectionFactory.CreateConnection();

            // JOIN with DISTINCT lists a customer once even with several open contracts; COALESCE
            // makes a NULL COMPLETED count as open, so a customer with contracts marked 'Y' and
            // NULL still appears.
            var customerSql = @"
                SELECT DISTINCT cl.DEB_CODE AS DebCode, cl.DEB_NAME AS DebName
                FROM clients cl
                JOIN contracts c ON c.DEBCODE = cl.DEB_CODE
                WHERE COALESCE(c.COMPLETED, 'N') != 'Y'
                ORDER BY cl.DEB_NAME ASC";

            // The column aliases let Dapper map each row onto CustomerDto by name.
            var rows = await connection.QueryAsync<CustomerDto>(customerSql);
            return Ok(rows);
        }
    }
}
