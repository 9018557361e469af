/*
 * Serves HTTP endpoints that list, add or edit, and delete a subcontractor's own-diesel supply
 * lines, plus a lookup of clients that can be linked to a subcontractor as a diesel or maintenance
 * account. Each endpoint gets its own connection from the shared factory, runs Dapper SQL, and
 * turns any exception inside its try block into a 500 carrying the exception message. The add and
 * delete endpoints write an audit entry and then call the list endpoint, so the caller gets the
 * refreshed lines back. Account codes are trimmed and upper-cased, while supplier and diesel
 * account values are only trimmed.
 */
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SuppliersController : ControllerBase
    {
        /// <summary>
        /// Retrieves all diesel fuel supply lines configured for a specific subcontractor.
        /// </summary>
        [HttpGet("{code}/own-diesel")]
        public async Task<IActionResult> GetOwnDieselAccounts(string code)
        {
            // A null, empty or whitespace code returns 400 before any connection is created.
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { message = "Account Code is required" });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // The parameter is normalised, for example " ab12 " becomes "AB12", but the stored
                // crnumber is only trimmed in SQL, so whether case differences match depends on
                // the column collation.
                var cleanCode = code.Trim().ToUpper();

                // The LEFT JOIN keeps lines whose supplier has no subgeneralinfo row, and COALESCE
                // gives them an empty SupplierName instead of null; note the join compares
                // untrimmed values while the WHERE trims.
                const string sql = @"
                    SELECT 
                        o.crnumber AS CrNumber,
                        o.supplier AS Supplier,
                        COALESCE(s.CRNAME, '') AS SupplierName,
                        o.dieselaccount AS DieselAccount
                    FROM subsowndiesel o
                    LEFT JOIN subgeneralinfo s ON o.supplier = s.CRNUMBER
                    WHERE TRIM(o.crnumber) = @Code
                    ORDER BY s.CRNAME ASC, o.dieselaccount ASC;";

                // The non-generic QueryAsync yields dynamic rows whose properties are the SQL
                // aliases, which the casts below read; no matching lines gives 200 with an empty
                // list.
                var rows = await connection.QueryAsync(sql, new { Code = cleanCode });
                var dtos = rows.Select(o => new SubcontractorOwnDieselDto
                {
                    CrNumber = (string)o.CrNumber,
                    Supplier = (string)o.Supplier,
                    SupplierName = (string)o.SupplierName,
                    DieselAccount = (string)o.DieselAccount
                }).ToList();
                return Ok(dtos);
            }
            catch (System.Exception ex)
            {
                return StatusCode(500, new { message = "Error retrieving own diesel accounts: " + ex.Message });
            }
        }

        /// <summary>
        /// Adds or updates an own diesel fuel supply line on a subcontractor.
        /// </summary>
        [HttpPost("{code}/own-diesel")]
        public async Task<IActionResult> AddOwnDieselAccount(string code, [FromBody] SaveOwnDieselRequest request)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { message = "Account Code is required" });
            }
            if (string.IsNullOrWhiteSpace(request.Supplier))
            {
                return BadRequest(new { message = "Diesel supplier is required." });
            }
            if (string.IsNullOrWhiteSpace(request.DieselAccount))
            {
                return BadRequest(new { message = "Subcontractor's fuel usage account number is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                var cleanCode = code.Trim().ToUpper();
                // Supplier and account are trimmed but keep their case, unlike the account code.
                var cleanSupplier = request.Supplier.Trim();
                var cleanAccount = request.DieselAccount.Trim();

                // BeginTransaction needs an open connection, so it is opened here only if the
                // factory did not already open it.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }
                using var transaction = connection.BeginTransaction();

                // 1. If OldSupplier and OldDieselAccount are given, delete the old record first (to support editing)
                if (!string.IsNullOrWhiteSpace(request.OldSupplier) && !string.IsNullOrWhiteSpace(request.OldDieselAccount))
                {
                    // The delete and the insert run in one transaction, so if the insert fails
                    // the old line is kept.
                    const string deleteSql = @"
                        DELETE FROM subsowndiesel 
                        WHERE TRIM(crnumber) = @Code AND TRIM(supplier) = @OldSupplier AND TRIM(dieselaccount) = @OldAccount;";

                    // The delete runs only when both old values are given; if just one is sent,
                    // the request behaves as a plain add. If no row matches the old values,
                    // nothing is removed and the insert still goes ahead.
                    await connection.ExecuteAsync(deleteSql, new
                    {
                        Code = cleanCode,
                        OldSupplier = request.OldSupplier.Trim(),
                        OldAccount = request.OldDieselAccount.Trim()
                    }, transaction);
                }

                // 2. Upsert the new/updated record
                const string sql = @"
                    INSERT INTO subsowndiesel (crnumber, supplier, dieselaccount)
                    VALUES (@CrNumber, @Supplier, @DieselAccount)
                    ON DUPLICATE KEY UPDATE
                        dieselaccount = VALUES(dieselaccount);";

                // This is MySQL upsert syntax: if the insert collides with an existing unique key,
                // that row's dieselaccount is overwritten with the new value instead of the
                // statement failing.
                await connection.ExecuteAsync(sql, new
                {
                    CrNumber = cleanCode,
                    Supplier = cleanSupplier,
                    DieselAccount = cleanAccount
                }, transaction);

                // The audit call runs after the commit, so an exception from it returns 500 even
                // though the change is already stored.
                transaction.Commit();

                // The audit key joins code and supplier, for example "AB12_SUP1"; the old and new
                // value arguments are passed as null.
                await _auditService.LogAsync(
                    "SubcontractorOwnDiesel", 
                    cleanCode + "_" + cleanSupplier,
                    "UPSERT", HttpContext,
                    null, null, $"Configured own diesel account for subcontractor {cleanCode} with supplier {cleanSupplier}: Account={cleanAccount}.");

                // The untrimmed code is passed on because the list endpoint normalises it itself;
                // its result, including its own 500 if the read fails, is returned as this call's
                // result.
                return await GetOwnDieselAccounts(code);
            }
            catch (System.Exception ex)
            {
                return StatusCode(500, new { message = "Error saving own diesel account: " + ex.Message });
            }
        }

        /// <summary>
        /// Deletes a specific own diesel supply line configuration.
        /// </summary>
        [HttpDelete("{code}/own-diesel")]
        public async Task<IActionResult> DeleteOwnDieselAccount(string code, [FromQuery] string supplier, [FromQuery] string dieselAccount)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { message = "Account Code is required" });
            }
            // Both query parameters are required because the delete matches on code, supplier and
            // account together.
            if (string.IsNullOrWhiteSpace(supplier) || string.IsNullOrWhiteSpace(dieselAccount))
            {
                return BadRequest(new { message = "Supplier and Diesel Account are required" });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                var cleanCode = code.Trim().ToUpper();

                const string sql = @"
                    DELETE FROM subsowndiesel 
                    WHERE TRIM(crnumber) = @Code AND TRIM(supplier) = @Supplier AND TRIM(dieselaccount) = @Account;";

                // No transaction is used here, and a delete that matches no row still logs an
                // audit entry and returns the list with 200.
                await connection.ExecuteAsync(sql, new
                {
                    Code = cleanCode,
                    Supplier = supplier.Trim(),
                    Account = dieselAccount.Trim()
                });

                // The audit key uses the trimmed supplier, while the message text shows the
                // supplier and account exactly as received.
                await _auditService.LogAsync(
                    "SubcontractorOwnDiesel",
                    cleanCode + "_" + supplier.Trim(),
                    "DELETE", HttpContext,
                    null, null, $"Deleted own diesel account '{dieselAccount}' (supplier {supplier}) on subcontractor {cleanCode}.");

                return await GetOwnDieselAccounts(code);
            }
            catch (System.Exception ex)
            {
                return StatusCode(500, new { message = "Error deleting own diesel account: " + ex.Message });
            }
        }

        /// <summary>
        /// Retrieves the clients of the given type that can be linked to a subcontractor, marking the one currently linked.
        /// </summary>
        [HttpGet("link-clients")]
        public async Task<IActionResult> GetLinkClients([FromQuery] string type, [FromQuery] string? currentCrNumber = null)
        {
            if (string.IsNullOrWhiteSpace(type))
            {
                return BadRequest(new { message = "Type parameter ('DIESEL' or 'MAINTENANCE') is required" });
            }

            // Any type other than DIESEL, compared case-insensitively after trimming, is treated
            // as MAINTENANCE, so "fuel" selects type number 2.
            bool isDiesel = type.Trim().Equals("DIESEL", System.StringComparison.OrdinalIgnoreCase);
            int targetTypeNumber = isDiesel ? 1 : 2; // 1 = Diesel, 2 = Maintenance
            string targetTypeDesc = isDiesel ? "DIESEL" : "MAINTENANCE";
            // The column name is interpolated into the SQL text, and it is always one of these two
            // literals, never text from the request.
            string linkColumn = isDiesel ? "DIESELLINKACCOUNT" : "MAINTENANCELINKACCOUNT";

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // A missing currentCrNumber becomes an empty string, which the SQL uses to mean no
                // current subcontractor.
                var cleanCr = (currentCrNumber ?? string.Empty).Trim().ToUpper();

                // A client qualifies if its type number matches or its name or code contains
                // DIESEL or MAINTENANCE. It must not be suspended ('Y'), and it must not already
                // be linked in the same column to another subcontractor, unless it is the current
                // subcontractor's own link. IsCurrentlyLinked is 1 only when the current
                // subcontractor's trimmed link equals the trimmed client code. Clients with no
                // clients_info row fall back to the target type and description.
                string sql = $@"
                    SELECT 
                        TRIM(c.DEB_CODE) AS DebCode,
                        TRIM(c.DEB_NAME) AS DebName,
                        COALESCE(ci.DEB_TYPE, @TargetType) AS DebType,
                        COALESCE(ct.DESCRIPTION, @TypeDesc) AS TypeName,
                        CASE WHEN (
                            SELECT TRIM(s.{linkColumn}) 
                            FROM subgeneralinfo s 
                            WHERE TRIM(s.CRNUMBER) = @CurrentCrNumber
                        ) = TRIM(c.DEB_CODE) THEN 1 ELSE 0 END AS IsCurrentlyLinked
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    LEFT JOIN clienttypes ct ON ci.DEB_TYPE = ct.NUMBER
                    WHERE (ci.DEB_TYPE = @TargetType OR UPPER(c.DEB_NAME) LIKE CONCAT('%', @TypeDesc, '%') OR UPPER(c.DEB_CODE) LIKE CONCAT('%', @TypeDesc, '%'))
                      AND (c.SUSPENDED IS NULL OR c.SUSPENDED != 'Y')
                      AND (
                          c.DEB_CODE NOT IN (
                              SELECT TRIM(s.{linkColumn}) 
                              FROM subgeneralinfo s 
                              WHERE s.{linkColumn} IS NOT NULL 
                                AND TRIM(s.{linkColumn}) != ''
                                AND (@CurrentCrNumber = '' OR TRIM(s.CRNUMBER) != @CurrentCrNumber)
                          )
                          OR (
                              @CurrentCrNumber != '' AND c.DEB_CODE = (
                                  SELECT TRIM(s.{linkColumn}) 
                                  FROM subgeneralinfo s 
                                  WHERE TRIM(s.CRNUMBER) = @CurrentCrNumber
                              )
                          )
                      )
                    ORDER BY c.DEB_NAME ASC;";

                // Dapper maps the aliased columns by name onto LinkClientLookupDto, and the rows
                // come back sorted by client name.
                var result = await connection.QueryAsync<LinkClientLookupDto>(
                    sql,
                    new { TargetType = targetTypeNumber, TypeDesc = targetTypeDesc, CurrentCrNumber = cleanCr }
                );

                return Ok(result);
            }
            catch (System.Exception ex)
            {
                return StatusCode(500, new { message = "Error retrieving link clients: " + ex.Message });
            }
        }
    }
}
