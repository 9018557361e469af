/*
 * Shared state of a partial employee-warnings API controller: a connection factory, an audit
 * service and driver document storage, injected through the constructor, plus static helpers that
 * label warning levels and read database values as text.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Data;
using System.Text.Json;
using System.Text;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Services.Http;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class EmployeeWarningsController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        private readonly IDriverDocumentStorageService _driverDocStorage;

        public EmployeeWarningsController(
            DbConnectionFactory dbConnectionFactory,
            IAuditService auditService,
            IDriverDocumentStorageService driverDocStorage)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _driverDocStorage = driverDocStorage;
        }

        /// <summary>
        /// Levels 1 to 4 have fixed names; any other value, such as 7, becomes "Level 7" instead of
        /// failing.
        /// </summary>
        private static string GetWarningTypeLabel(int type) =>
            type switch
            {
                1 => "Verbal Warning",
                2 => "Written Warning",
                3 => "Final Written Warning",
                4 => "Serious Warning",
                _ => $"Level {type}"
            };

        /// <summary>
        /// Null and DBNull give an empty string, a byte array is decoded as UTF-8 so a binary
        /// column reads as text, and anything else falls back to ToString.
        /// </summary>
        private static string ReadBlobString(object? val)
        {
            if (val == null || val == DBNull.Value) return string.Empty;
            if (val is byte[] bytes) return Encoding.UTF8.GetString(bytes);
            return val.ToString() ?? string.Empty;
        }
    }
}
