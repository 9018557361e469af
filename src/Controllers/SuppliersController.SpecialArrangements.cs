/*
 * HTTP endpoints that list, add and remove a subcontractor's special arrangements against
 * contracts, plus a lookup of open contracts with their current price. Each action opens its own
 * connection from _dbConnectionFactory and runs SQL through Dapper against the contracts,
 * contract_price_list and contract_sa tables. The add and delete actions write to contract_sa,
 * record an audit entry through _auditService, then call GetSpecialArrangements so the response is
 * the refreshed list for that code. Any exception in an action is turned into a 500 response
 * carrying the exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SuppliersController : ControllerBase
    {
        /// <summary>
        /// Returns contracts treated as open, meaning COMPLETED is 'N', null or empty, each with at
        /// most one current price. Contracts with no matching price row still appear, because of
        /// the LEFT JOIN, with 0 prices and null price dates.
        /// </summary>
        [HttpGet("contracts-lookup")]
        public async Task<IActionResult> GetContractsLookup()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // A price row counts as current when today falls inside its dates, and a null date
                // leaves that side open. Among current rows the highest AUTONO wins: if rows 5 and
                // 9 are both active, row 9 supplies the prices. Sorting uses the raw CONTRACTNAME
                // rather than the "Contract #" fallback, so in MySQL unnamed contracts come first.
                var sql = @"
                    SELECT 
                        c.CONTRACTNO AS ContractNo,
                        COALESCE(c.CONTRACTNAME, CONCAT('Contract #', c.CONTRACTNO)) AS ContractName,
                        COALESCE(c.DEBCODE, '') AS ClientCode,
                        COALESCE(p.COSTPRICE, 0) AS CostPrice,
                        COALESCE(p.SUBPRICE, 0) AS SubPrice,
                        p.STARTDATE AS PriceStartDate,
                        p.ENDDATE AS PriceEndDate
                    FROM contracts c
                    LEFT JOIN (
                        SELECT pl.CONTRACTNO, pl.COSTPRICE, pl.SUBPRICE, pl.STARTDATE, pl.ENDDATE
                        FROM contract_price_list pl
                        INNER JOIN (
                            SELECT CONTRACTNO, MAX(AUTONO) AS MaxAutoNo
                            FROM contract_price_list
                            WHERE (STARTDATE <= CURDATE() OR STARTDATE IS NULL)
                              AND (ENDDATE >= CURDATE() OR ENDDATE IS NULL)
                            GROUP BY CONTRACTNO
                        ) latest ON pl.AUTONO = latest.MaxAutoNo
                    ) p ON c.CONTRACTNO = p.CONTRACTNO
                    WHERE c.COMPLETED = 'N' OR c.COMPLETED IS NULL OR c.COMPLETED = ''
                    ORDER BY c.CONTRACTNAME ASC, c.CONTRACTNO DESC;";

                // Dapper maps each column alias onto the ContractLookupItemDto property of the
                // same name.
                var result = await connection.QueryAsync<ContractLookupItemDto>(sql);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Error retrieving contracts lookup: " + ex.Message });
            }
        }

        [HttpGet("{code}/special-arrangements")]
        public async Task<IActionResult> GetSpecialArrangements(string code)
        {
            // A blank or whitespace-only code is rejected with 400 before any connection is
            // opened.
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { Message = "Account Code is required" });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // The stored CRNUMBER is trimmed in SQL and the incoming code is trimmed before
                // binding, so padding on either side does not stop a match. Results are ordered
                // newest start date first.
                var sql = @"
                    SELECT 
                        sa.CONTRACTNO AS ContractNo,
                        COALESCE(c.CONTRACTNAME, CONCAT('Contract #', sa.CONTRACTNO)) AS ContractName,
                        sa.CRNUMBER AS CrNumber,
                        sa.STARTDATE AS StartDate,
                        sa.ENDDATE AS EndDate,
                        COALESCE(sa.FIXEDAMOUNT, 'N') AS FixedAmount,
                        COALESCE(sa.COSTPRICE, 0) AS CostPrice,
                        COALESCE(sa.STDPRICE, 0) AS StdPrice
                    FROM contract_sa sa
                    LEFT JOIN contracts c ON sa.CONTRACTNO = c.CONTRACTNO
                    WHERE TRIM(sa.CRNUMBER) = @Code
                    ORDER BY sa.STARTDATE DESC, sa.CONTRACTNO ASC;";

                var result = await connection.QueryAsync<dynamic>(sql, new { Code = code.Trim() });
                
                // FixedAmount and both prices are already made non-null by COALESCE in the SQL.
                // EndDate is cast as nullable because an arrangement may have no end date.
                var mapped = result.Select(s => new SpecialArrangementDto
                {
                    ContractNo = (int)s.ContractNo,
                    ContractName = (string)s.ContractName,
                    CrNumber = (string)s.CrNumber,
                    StartDate = (DateTime)s.StartDate,
                    EndDate = (DateTime?)s.EndDate,
                    FixedAmount = (string)s.FixedAmount,
                    CostPrice = (decimal)s.CostPrice,
                    StdPrice = (decimal)s.StdPrice
                }).ToList();

                return Ok(mapped);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Error retrieving special arrangements: " + ex.Message });
            }
        }

        [HttpPost("{code}/special-arrangements")]
        public async Task<IActionResult> AddSpecialArrangement(string code, [FromBody] SaveSpecialArrangementRequest request)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { Message = "Account Code is required" });
            }

            // A zero or negative contract number is rejected before the database is touched.
            if (request.ContractNo <= 0)
            {
                return BadRequest(new { Message = "Please select a valid contract." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // The upper-cased, trimmed code is what is stored in CRNUMBER and used in the
                // audit key.
                var cleanCode = code.Trim().ToUpper();

                // Verify contract exists
                var checkContractSql = "SELECT CONTRACTNO, CONTRACTNAME FROM contracts WHERE CONTRACTNO = @ContractNo";
                // Confirms the contract exists so a missing number gets a 400 naming it before any
                // write happens.
                var contract = await connection.QueryFirstOrDefaultAsync<dynamic>(checkContractSql, new { ContractNo = request.ContractNo });
                if (contract == null)
                {
                    return BadRequest(new { Message = $"Contract #{request.ContractNo} not found." });
                }

                // When the insert collides with a unique key on contract_sa, only the end date,
                // flag and prices are overwritten. CONTRACTNO, CRNUMBER and STARTDATE keep their
                // existing values.
                var upsertSql = @"
                    INSERT INTO contract_sa (CONTRACTNO, CRNUMBER, STARTDATE, ENDDATE, FIXEDAMOUNT, COSTPRICE, STDPRICE)
                    VALUES (@ContractNo, @CrNumber, @StartDate, @EndDate, @FixedAmount, @CostPrice, @StdPrice)
                    ON DUPLICATE KEY UPDATE
                        ENDDATE = VALUES(ENDDATE),
                        FIXEDAMOUNT = VALUES(FIXEDAMOUNT),
                        COSTPRICE = VALUES(COSTPRICE),
                        STDPRICE = VALUES(STDPRICE);";

                // Dates are cut to midnight so a later delete can match STARTDATE exactly.
                // FixedAmount becomes "Y" only for "y" or "Y"; any other value, including null, is
                // stored as "N".
                await connection.ExecuteAsync(upsertSql, new
                {
                    ContractNo = request.ContractNo,
                    CrNumber = cleanCode,
                    StartDate = request.StartDate.Date,
                    EndDate = request.EndDate?.Date,
                    FixedAmount = string.Equals(request.FixedAmount, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                    CostPrice = request.CostPrice,
                    StdPrice = request.StdPrice
                });

                // The audit key has the form CODE_contractNo. The effective amount is cost minus
                // the less amount: a cost of 150.00 with a less amount of 20.00 logs R130.00.
                await _auditService.LogAsync("SubcontractorSpecialArrangement", $"{cleanCode}_{request.ContractNo}", "UPSERT",
                    HttpContext, null, null, $"Configured special arrangement for contract #{request.ContractNo} on subcontractor {cleanCode}: Cost Price R{request.CostPrice:N2}, Less Amount R{request.StdPrice:N2} (Effective R{request.CostPrice - request.StdPrice:N2})");

                // Passes the original route code, which GetSpecialArrangements trims itself.
                return await GetSpecialArrangements(code);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Error saving special arrangement: " + ex.Message });
            }
        }

        /// <summary>
        /// A row is identified by contract number, code and start date, all taken from the route
        /// and query string.
        /// </summary>
        [HttpDelete("{code}/special-arrangements")]
        public async Task<IActionResult> DeleteSpecialArrangement(string code, [FromQuery] int contractNo, [FromQuery] DateTime startDate)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { Message = "Account Code is required" });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                var cleanCode = code.Trim().ToUpper();

                // Matches the trimmed stored CRNUMBER against the upper-cased code and the
                // date-only start date written by AddSpecialArrangement. If no row matches,
                // nothing is removed, but the audit entry is still written and the list is still
                // returned.
                var deleteSql = @"
                    DELETE FROM contract_sa 
                    WHERE CONTRACTNO = @ContractNo AND TRIM(CRNUMBER) = @Code AND STARTDATE = @StartDate;";

                await connection.ExecuteAsync(deleteSql, new
                {
                    ContractNo = contractNo,
                    Code = cleanCode,
                    StartDate = startDate.Date
                });

                await _auditService.LogAsync("SubcontractorSpecialArrangement", $"{cleanCode}_{contractNo}", "DELETE",
                    HttpContext, null, null, $"Deleted special arrangement for contract #{contractNo} (start date {startDate:yyyy-MM-dd}) on subcontractor {cleanCode}.");

                return await GetSpecialArrangements(code);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Error deleting special arrangement: " + ex.Message });
            }
        }
    }
}
