/*
 * Serves endpoints under api/errors for reading and writing per-integration error logs. The route
 * names an integration, and the static map turns that name, ignoring case, into a table name;
 * unknown names get a 400 that lists every accepted key. Both actions then pass that table name to
 * the injected logger, so callers never supply a table name directly.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class TestApiConnectionRequest
    {
        public string? apiurl { get; set; }
        public string? apiuser { get; set; }
        public string? apipassword { get; set; }
        public string? apikey { get; set; }
        public string? apiaccount { get; set; }
        public string? subcontractorno { get; set; }
        /// <summary>
        /// Stays 1 when the request omits it.
        /// </summary>
        public int apino { get; set; } = 1;
    }

    public class TestErrorLogRequestDto
    {
        /// <summary>
        /// These defaults fill any field the posted JSON leaves out, so an empty object still
        /// yields a complete test record.
        /// </summary>
        public string Endpoint { get; set; } = "/test/endpoint";
        public string HttpMethod { get; set; } = "POST";
        public int StatusCode { get; set; } = 500;
        public string ErrorCode { get; set; } = "ERR_TEST";
        public string ErrorMessage { get; set; } = "Test integration error message";
        public string RequestPayload { get; set; } = "{\"test\": true}";
        public string ResponsePayload { get; set; } = "{\"error\": \"Internal Server Error\"}";
    }

    [ApiController]
    [Route("api/errors")]
    public class ApiErrorsController : ControllerBase
    {
        private readonly IApiErrorLogger _apiErrorLogger;

        public ApiErrorsController(IApiErrorLogger apiErrorLogger)
        {
            _apiErrorLogger = apiErrorLogger;
        }

        /// <summary>
        /// The lookup ignores case, so "RPS" and "rps" both resolve to rps_api_errors; the "ftp"
        /// key maps to ftp_documentstore_api_errors rather than following the key-plus-suffix
        /// pattern.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> ApiTableMap = new(System.StringComparer.OrdinalIgnoreCase)
        {
            { "bbsoft", "bbsoft_api_errors" },
            { "depotflow", "depotflow_api_errors" },
            { "fuelu2", "fuelu2_api_errors" },
            { "rps", "rps_api_errors" },
            { "tungsten", "tungsten_api_errors" },
            { "tfn", "tfn_api_errors" },
            { "talnomexfms", "talnomexfms_api_errors" },
            { "ftp", "ftp_documentstore_api_errors" },
            { "melnezo", "melnezo_api_errors" },
            { "fms", "fms_api_errors" },
            { "tffl", "tffl_api_errors" }
        };

        [HttpGet("{apiName}")]
        public async Task<IActionResult> GetApiErrors(string apiName, [FromQuery] int limit = 100)
        {
            // Only keys in the map get past this point, so no raw route text reaches the logger as
            // a table name.
            if (!ApiTableMap.TryGetValue(apiName, out var tableName))
            {
                return BadRequest(new { error = $"Invalid API integration name '{apiName}'. Available APIs: {string.Join(", ", ApiTableMap.Keys)}" });
            }

            // The limit is 100 when the query omits it, and it is passed on without a range check
            // here.
            var logs = await _apiErrorLogger.GetApiErrorsAsync(tableName, limit);
            return Ok(logs);
        }

        [HttpPost("{apiName}/test-log")]
        public async Task<IActionResult> PostTestApiError(string apiName, [FromBody] TestErrorLogRequestDto request)
        {
            if (!ApiTableMap.TryGetValue(apiName, out var tableName))
            {
                return BadRequest(new { error = $"Invalid API integration name '{apiName}'. Available APIs: {string.Join(", ", ApiTableMap.Keys)}" });
            }

            // Every test record is written with the fixed user "TEST_USER".
            await _apiErrorLogger.LogErrorAsync(
                tableName,
                request.Endpoint,
                request.HttpMethod,
                request.StatusCode,
                request.ErrorCode,
                request.ErrorMessage,
                request.RequestPayload,
                request.ResponsePayload,
                "TEST_USER"
            );

            // The reply names the resolved table, so posting to FTP/test-log reports
            // ftp_documentstore_api_errors.
            return Ok(new { success = true, message = $"Logged test error into {tableName}" });
        }
    }
}
