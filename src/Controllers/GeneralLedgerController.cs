/*
 * Serves create, read, update and delete endpoints over two MySQL tables through Dapper:
 * glaccounts, keyed by GLCODE, and companygldetail, which maps a combination of fleet, value and
 * system type to a GL code. Each action builds its own connection from the DefaultConnection
 * string, runs parameterized SQL and disposes the connection, so requests share no state. Y/N
 * flags are normalized before writing, zero affected rows becomes 404, and any exception becomes a
 * 500 whose message embeds the exception text. The lookups endpoint supplies the option lists from
 * which the combinations saved through the upsert endpoint are chosen.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using System.Data;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    public class GeneralLedgerController : ControllerBase
    {
        private readonly IConfiguration _configuration;

        public GeneralLedgerController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Creates a new, unopened MySqlConnection on each call; Dapper opens a closed connection
        /// for the duration of each query, and the caller's using block disposes it.
        /// </summary>
        private IDbConnection CreateConnection()
        {
            var connStr = _configuration.GetConnectionString("DefaultConnection");
            return new MySqlConnection(connStr);
        }

        // 1. Fetch All GL Accounts
        [HttpGet("api/glaccounts")]
        public async Task<IActionResult> GetGlAccounts()
        {
            try
            {
                using var conn = CreateConnection();
                // Suspended accounts are included here; only the lookups endpoint filters them
                // out.
                var sql = @"SELECT GLCODE, GLDESCRIPTION, SUSPENDED, bankaccount, bankcard FROM glaccounts ORDER BY GLCODE ASC";
                var accounts = await conn.QueryAsync<GlAccount>(sql);
                return Ok(accounts);
            }
            catch (Exception ex)
            {
                // Any failure, including a connection error, returns 500 with the exception
                // message appended to a fixed prefix; the other actions follow the same pattern.
                return StatusCode(500, new { message = "Failed to load GL accounts: " + ex.Message });
            }
        }

        // 2. Create GL Account
        [HttpPost("api/glaccounts")]
        public async Task<IActionResult> CreateGlAccount([FromBody] GlAccountDto dto)
        {
            // Only the code is required; a missing description is stored as an empty string.
            if (dto == null || string.IsNullOrWhiteSpace(dto.glCode))
            {
                return BadRequest(new { message = "Account Code is required." });
            }

            try
            {
                using var conn = CreateConnection();
                
                // Check if GLCODE already exists
                var exists = await conn.QueryFirstOrDefaultAsync<int>(
                    "SELECT COUNT(*) FROM glaccounts WHERE GLCODE = @GlCode", 
                    new { GlCode = dto.glCode.Trim() });
                
                // The count uses the trimmed code, so a request for " A100 " collides with an
                // existing A100 and gets 409 instead of an insert.
                if (exists > 0)
                {
                    return Conflict(new { message = "GL Account Code '" + dto.glCode + "' already exists." });
                }

                var sql = @"INSERT INTO glaccounts (GLCODE, GLDESCRIPTION, SUSPENDED, bankaccount, bankcard)
                            VALUES (@GlCode, @GlDescription, @Suspended, @BankAccount, @BankCard)";
                
                // Each flag is stored as Y only when the DTO holds exactly "Y"; null, "y" or "Yes"
                // all become N.
                await conn.ExecuteAsync(sql, new
                {
                    GlCode = dto.glCode.Trim(),
                    GlDescription = dto.glDescription?.Trim() ?? string.Empty,
                    Suspended = dto.suspended == "Y" ? "Y" : "N",
                    BankAccount = dto.bankaccount == "Y" ? "Y" : "N",
                    BankCard = dto.bankcard == "Y" ? "Y" : "N"
                });

                return Ok(new { success = true, message = "GL Account created successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to create GL Account: " + ex.Message });
            }
        }

        // 3. Update GL Account
        [HttpPut("api/glaccounts/{glCode}")]
        public async Task<IActionResult> UpdateGlAccount(string glCode, [FromBody] GlAccountDto dto)
        {
            // The account to change is identified by the route value, not the body; any glCode
            // inside the DTO is not used.
            if (dto == null)
            {
                return BadRequest(new { message = "Invalid data." });
            }

            try
            {
                using var conn = CreateConnection();
                var sql = @"UPDATE glaccounts
                            SET GLDESCRIPTION = @GlDescription, 
                                SUSPENDED = @Suspended,
                                bankaccount = @BankAccount,
                                bankcard = @BankCard
                            WHERE GLCODE = @GlCode";
                
                // Every non-key column is overwritten, so a request that omits a flag or the
                // description resets it to N or an empty string rather than keeping the stored
                // value.
                var rows = await conn.ExecuteAsync(sql, new
                {
                    GlCode = glCode.Trim(),
                    GlDescription = dto.glDescription?.Trim() ?? string.Empty,
                    Suspended = dto.suspended == "Y" ? "Y" : "N",
                    BankAccount = dto.bankaccount == "Y" ? "Y" : "N",
                    BankCard = dto.bankcard == "Y" ? "Y" : "N"
                });

                // When the statement reports zero rows, the caller gets 404 naming the route value
                // as received.
                if (rows == 0)
                {
                    return NotFound(new { message = "GL Account Code '" + glCode + "' was not found." });
                }

                return Ok(new { success = true, message = "GL Account updated successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to update GL Account: " + ex.Message });
            }
        }

        // 4. Delete GL Account
        [HttpDelete("api/glaccounts/{glCode}")]
        public async Task<IActionResult> DeleteGlAccount(string glCode)
        {
            try
            {
                using var conn = CreateConnection();
                var sql = "DELETE FROM glaccounts WHERE GLCODE = @GlCode";
                // Deletes by the trimmed route code; companygldetail rows that refer to the same
                // code are not touched by this statement.
                var rows = await conn.ExecuteAsync(sql, new { GlCode = glCode.Trim() });

                if (rows == 0)
                {
                    return NotFound(new { message = "GL Account Code '" + glCode + "' was not found." });
                }

                return Ok(new { success = true, message = "GL Account deleted successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to delete GL Account: " + ex.Message });
            }
        }

        // ============================================
        // System Ledgers Accounts - Configuration
        // ============================================

        // 5. Fetch All Company GL Details (Configurations)
        [HttpGet("api/systemledgeraccounts")]
        public async Task<IActionResult> GetSystemLedgerAccounts()
        {
            try
            {
                using var conn = CreateConnection();
                // LEFT JOINs keep every configuration row even when its fleet, value or system
                // type or GL code has no matching lookup row, in which case that description
                // column comes back null; rows sort by system type, then value type, then fleet
                // type.
                var sql = @"
                    SELECT 
                        c.fleettype,
                        c.valuetype,
                        c.systemtype,
                        c.glcode,
                        f.description AS fleetDescription,
                        v.description AS valueDescription,
                        s.DESCRIPTION AS systemDescription,
                        g.GLDESCRIPTION AS glDescription
                    FROM companygldetail c
                    LEFT JOIN fleettypes f ON f.autono = c.fleettype
                    LEFT JOIN valuetypes v ON v.autono = c.valuetype
                    LEFT JOIN systemtypes s ON s.SYSTEMNO = c.systemtype
                    LEFT JOIN glaccounts g ON g.GLCODE = c.glcode
                    ORDER BY c.systemtype ASC, c.valuetype ASC, c.fleettype ASC";
                
                var configs = await conn.QueryAsync<CompanyGlDetail>(sql);
                return Ok(configs);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to load System Ledger accounts: " + ex.Message });
            }
        }

        // 6. Fetch Dropdown Lookups for Combination Choices
        [HttpGet("api/systemledgeraccounts/lookups")]
        public async Task<IActionResult> GetSystemLedgerLookups()
        {
            try
            {
                using var conn = CreateConnection();
                
                // The four queries run one after another on the same connection object and are
                // returned together in one response.
                var systemTypes = await conn.QueryAsync<SystemTypeLookup>("SELECT SYSTEMNO, DESCRIPTION, SYSTEMSECTION FROM systemtypes ORDER BY SYSTEMNO ASC");
                var fleetTypes = await conn.QueryAsync<FleetTypeLookup>("SELECT autono, description FROM fleettypes ORDER BY autono ASC");
                var valueTypes = await conn.QueryAsync<ValueTypeLookup>("SELECT autono, description FROM valuetypes ORDER BY autono ASC");
                // Only accounts with SUSPENDED = 'N' are offered, so a suspended account can still
                // appear in existing configurations but is not listed as a choice for new ones.
                var glAccounts = await conn.QueryAsync<GlAccount>("SELECT GLCODE, GLDESCRIPTION, SUSPENDED FROM glaccounts WHERE SUSPENDED = 'N' ORDER BY GLCODE ASC");

                return Ok(new SystemLedgerLookupsResponse
                {
                    SystemTypes = systemTypes,
                    FleetTypes = fleetTypes,
                    ValueTypes = valueTypes,
                    GlAccounts = glAccounts
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to load lookup tables: " + ex.Message });
            }
        }

        // 7. Save / Upsert Company GL Detail
        [HttpPost("api/systemledgeraccounts")]
        public async Task<IActionResult> SaveSystemLedgerAccount([FromBody] CompanyGlDetailDto dto)
        {
            // Only glcode is checked; the three type values are bound as received.
            if (dto == null || string.IsNullOrWhiteSpace(dto.glcode))
            {
                return BadRequest(new { message = "System Type, Value Type, Fleet Type, and GL Account are required." });
            }

            try
            {
                using var conn = CreateConnection();
                // ON DUPLICATE KEY UPDATE turns a repeated key into an update of glcode, so saving
                // fleet 1, value 2, system 3 twice with different codes leaves one row holding the
                // second code, provided those three columns form a unique or primary key.
                var sql = @"
                    INSERT INTO companygldetail (fleettype, valuetype, systemtype, glcode)
                    VALUES (@FleetType, @ValueType, @SystemType, @GlCode)
                    ON DUPLICATE KEY UPDATE glcode = @GlCode";
                
                await conn.ExecuteAsync(sql, new
                {
                    FleetType = dto.fleettype,
                    ValueType = dto.valuetype,
                    SystemType = dto.systemtype,
                    GlCode = dto.glcode.Trim()
                });

                return Ok(new { success = true, message = "System Ledger Account saved successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to save System Ledger Account: " + ex.Message });
            }
        }

        // 8. Delete Company GL Detail
        [HttpDelete("api/systemledgeraccounts")]
        public async Task<IActionResult> DeleteSystemLedgerAccount([FromQuery] int fleettype, [FromQuery] int valuetype, [FromQuery] int systemtype)
        {
            try
            {
                using var conn = CreateConnection();
                var sql = @"DELETE FROM companygldetail 
                            WHERE fleettype = @FleetType AND valuetype = @ValueType AND systemtype = @SystemType";
                
                // The entry is identified by all three type values from the query string, and zero
                // deleted rows returns 404.
                var rows = await conn.ExecuteAsync(sql, new { FleetType = fleettype, ValueType = valuetype, SystemType = systemtype });

                if (rows == 0)
                {
                    return NotFound(new { message = "System Ledger Account entry was not found." });
                }

                return Ok(new { success = true, message = "System Ledger Account deleted successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to delete System Ledger Account: " + ex.Message });
            }
        }
    }
}
