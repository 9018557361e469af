/*
 * Declares a partial API controller under the transport variable-cost-per-tonnage report route,
 * which keeps a database connection factory passed in by the constructor.
 */
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/transport/reports/variable-cost-per-tonnage")]
    public partial class VariableCostPerTonnageReportController : ControllerBase
    {
        /// <summary>
        /// ASP.NET Core builds a new controller for each request, so this field lives only as long
        /// as that request.
        /// </summary>
        private readonly DbConnectionFactory _dbFactory;

        public VariableCostPerTonnageReportController(
            DbConnectionFactory dbFactory)
        {
            _dbFactory = dbFactory;
        }
    }
}
