/*
 * Returns, in one GET, the filter lists and date ranges that the A/I Register report needs. A
 * single connection from the shared `_dbConnectionFactory` runs three lookup queries and then
 * three MIN/MAX date queries, one after another. A fixed list of types is added, and everything
 * goes back as one JSON object.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>A/I Register report: filter/lookup lists.</summary>
        [HttpGet("register-report/lookups")]
        public async Task<IActionResult> GetRegisterReportLookups()
        {
            // If any of the six queries throws, the catch returns a 500, so the caller never gets
            // partial lists.
            try
            {
                using IDbConnection connection = _dbConnectionFactory.CreateConnection();
                // Sites with Suspended set to 'N' or NULL are kept, and sites with any other value
                // are left out.
                IEnumerable<dynamic> sites = await connection.QueryAsync<dynamic>(
                    @"SELECT CODE AS Code, DESCRIPTION AS Name FROM sites WHERE Suspended = 'N' OR Suspended IS NULL ORDER BY DESCRIPTION");
                // COALESCE turns a NULL name into '', so this one comparison drops subcontractors
                // whose name is either NULL or empty.
                IEnumerable<dynamic> subs = await connection.QueryAsync<dynamic>(
                    @"SELECT CRNUMBER AS Code, CRNAME AS Name FROM subgeneralinfo WHERE COALESCE(CRNAME, '') != '' ORDER BY CRNAME");
                IEnumerable<dynamic> causes = await connection.QueryAsync<dynamic>(
                    @"SELECT `NO` AS Code, `NAME` AS Name FROM aitypes ORDER BY `NAME`");
                // An aggregate without GROUP BY still yields one row, and MIN/MAX are NULL when
                // nothing matches. Here "open" means CLOSEDOFF is 'N' or NULL, and rows with an
                // empty NCRNO are excluded.
                dynamic? openDates = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT MIN(AIDATE) AS MinDate, MAX(AIDATE) AS MaxDate FROM airegister WHERE IFNULL(CLOSEDOFF, 'N') = 'N' AND NCRNO <> ''");
                // Only 'Y' counts as closed. A row with any other CLOSEDOFF value falls in neither
                // the open nor the closed range, but it is still counted in the all range.
                dynamic? closedDates = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT MIN(AIDATE) AS MinDate, MAX(AIDATE) AS MaxDate FROM airegister WHERE CLOSEDOFF = 'Y' AND NCRNO <> ''");
                dynamic? allDates = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT MIN(AIDATE) AS MinDate, MAX(AIDATE) AS MaxDate FROM airegister WHERE NCRNO <> ''");

                // These type codes are strings "0" to "3" with fixed labels and are not read from
                // the database.
                var types = new List<dynamic>
                {
                    new { Code = "0", Name = "0 - MINOR A/I" },
                    new { Code = "1", Name = "1 - MAJOR A/I" },
                    new { Code = "2", Name = "2 - FATALITY A/I" },
                    new { Code = "3", Name = "3 - MULTI FATALITY A/I" }
                };

                // Each bound is null when its row or its aggregate is null. For example, with no
                // closed records, ClosedMinDate and ClosedMaxDate are both null.
                return Ok(new
                {
                    Sites = sites,
                    Subcontractors = subs,
                    CauseCategories = causes,
                    Types = types,
                    DateBounds = new AiRegisterReportDateBoundsDto
                    {
                        OpenMinDate = openDates != null && openDates.MinDate != null
                            ? Convert.ToDateTime(openDates.MinDate)
                            : null,
                        OpenMaxDate = openDates != null && openDates.MaxDate != null
                            ? Convert.ToDateTime(openDates.MaxDate)
                            : null,
                        ClosedMinDate = closedDates != null && closedDates.MinDate != null
                            ? Convert.ToDateTime(closedDates.MinDate)
                            : null,
                        ClosedMaxDate = closedDates != null && closedDates.MaxDate != null
                            ? Convert.ToDateTime(closedDates.MaxDate)
                            : null,
                        AllMinDate = allDates != null && allDates.MinDate != null
                            ? Convert.ToDateTime(allDates.MinDate)
                            : null,
                        AllMaxDate = allDates != null && allDates.MaxDate != null
                            ? Convert.ToDateTime(allDates.MaxDate)
                            : null
                    }
                });
            }
            catch (Exception ex)
            {
                // The exception message is sent in the response body, next to a fixed error text.
                return StatusCode(500, new { error = "Error loading A/I Register report lookups", message = ex.Message });
            }
        }
    }
}
