/*
 * Reports whether a docket number already belongs to a load that is not cancelled, optionally
 * ignoring one load number, and returns that flag with the matching load number.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        [HttpGet("check-docket")]
        public async Task<IActionResult> CheckDocket([FromQuery] string docketNo, [FromQuery] int? excludeLoadConNo = null)
        {
            // Blank input answers "not found" without opening a connection.
            if (string.IsNullOrWhiteSpace(docketNo))
            {
                return Ok(new { exists = false, loadConNo = 0 });
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            // The NULL test makes the exclusion optional; LIMIT 1 picks one match if several
            // exist.
            const string sql = @"
                SELECT LOADCONNO 
                FROM loadcons 
                WHERE DOCKETNO = @DocketNo 
                  AND (@ExcludeId IS NULL OR LOADCONNO != @ExcludeId) 
                  AND CANCEL != 'Y' 
                LIMIT 1";

            // No row yields 0; the docket is trimmed, so " A1 " matches "A1".
            var result = await connection.ExecuteScalarAsync<int>(sql, new
            {
                DocketNo = docketNo.Trim(),
                ExcludeId = excludeLoadConNo
            });

            return Ok(new
            {
                exists = result > 0,
                loadConNo = result
            });
        }
    }
}
