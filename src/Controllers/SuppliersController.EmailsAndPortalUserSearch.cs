/*
 * Provides HTTP endpoints to list, add and delete the email addresses stored against a supplier
 * account code, and to search portal user records by text. Each email endpoint trims the route
 * code, runs a single Dapper statement on a fresh connection from _dbConnectionFactory, and maps
 * the rows into SupplierEmailDto values. Add and delete finish by calling the list method, so a
 * success returns the supplier's whole current email list. Any exception becomes a 500 response
 * that carries the exception message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SuppliersController : ControllerBase
    {
        [HttpGet("{code}/emails")]
        public async Task<IActionResult> GetSupplierEmails(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return BadRequest(new { error = "Account Code is required" });

            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // The match trims the stored SUBCODE and the route code but does not change
                    // case. So a stored code only matches a route value that has the same letter
                    // case.
                    var emails = await connection.QueryAsync<dynamic>(@"
                    SELECT AUTONO AS AutoNo, MAILTYPE AS MailType, MAILNAME AS MailName, MAILADDRESS AS MailAddress
                    FROM subsemail 
                    WHERE TRIM(SUBCODE) = @Code
                    ORDER BY AUTONO ASC;", new { Code = code.Trim() });

                    // A null MAILTYPE is read as 1, both for MailType and for the division name
                    // lookup. Null names and addresses become empty strings.
                    var result = emails.Select(e => new SupplierEmailDto
                    {
                        AutoNo = (int)e.AutoNo,
                        MailType = (int)(e.MailType ?? 1),
                        DivisionName = ResolveMailDivisionName((int)(e.MailType ?? 1)),
                        MailName = (string)e.MailName ?? string.Empty,
                        MailAddress = (string)e.MailAddress ?? string.Empty
                    }).ToList();

                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error retrieving emails: " + ex.Message });
            }
        }

        [HttpPost("{code}/emails")]
        public async Task<IActionResult> AddSupplierEmail(string code, [FromBody] SupplierEmailDto request)
        {
            if (string.IsNullOrWhiteSpace(code))
                return BadRequest(new { error = "Account Code is required" });
            if (string.IsNullOrWhiteSpace(request?.MailAddress))
                return BadRequest(new { error = "Email Address is required" });

            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // A mail type of zero or less, including the default 0 when the body omits it,
                    // is stored as 1. For example, 0 is stored as 1 and 3 stays 3.
                    var normalizedMailType = request.MailType > 0 ? request.MailType : 1;
                    // AUTONO is not supplied here, so the database provides it. The returned list
                    // then shows the new row with its number.
                    await connection.ExecuteAsync(@"
                    INSERT INTO subsemail (SUBCODE, MAILTYPE, MAILNAME, MAILADDRESS)
                    VALUES (@SubCode, @MailType, @MailName, @MailAddress);",
                    new
                    {
                        SubCode = code.Trim().ToUpper(),
                        MailType = normalizedMailType,
                        MailName = request.MailName?.Trim() ?? string.Empty,
                        MailAddress = request.MailAddress.Trim()
                    });

                    // The list is re-read with the original route code, and that lookup does not
                    // upper-case it.
                    return await GetSupplierEmails(code);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error adding email: " + ex.Message });
            }
        }

        [HttpDelete("{code}/emails/{autoNo}")]
        public async Task<IActionResult> DeleteSupplierEmail(string code, int autoNo)
        {
            if (string.IsNullOrWhiteSpace(code))
                return BadRequest(new { error = "Account Code is required" });

            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // The code condition limits the delete to the given supplier. A matching
                    // AUTONO under another code is left alone. If nothing matches, no row changes
                    // and the current list is still returned.
                    await connection.ExecuteAsync(@"
                    DELETE FROM subsemail 
                    WHERE AUTONO = @AutoNo AND TRIM(SUBCODE) = @Code;",
                    new { AutoNo = autoNo, Code = code.Trim().ToUpper() });

                    // The list is returned after the delete, whether or not a row was removed.
                    return await GetSupplierEmails(code);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error deleting email: " + ex.Message });
            }
        }

        [HttpGet("portal-users/search")]
        public async Task<IActionResult> SearchPortalUsers([FromQuery] string q)
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // A null Query matches every row. Otherwise the lower-cased text is matched as
                    // a substring of the email, contact name or cell number, with null name and
                    // cell treated as empty. At most 20 rows come back, sorted by email.
                    var sql = @"
                    SELECT 
                        a.autono AS AutoNo,
                        a.emailaddress AS Email,
                        a.contact_name AS ContactName,
                        a.cellno AS CellNo,
                        COALESCE(a.is_active, 'Y') AS IsActive
                    FROM subsaccess a
                    WHERE (@Query IS NULL OR @Query = '' 
                           OR LOWER(a.emailaddress) LIKE @LikeQuery 
                           OR LOWER(COALESCE(a.contact_name, '')) LIKE @LikeQuery 
                           OR LOWER(COALESCE(a.cellno, '')) LIKE @LikeQuery)
                    ORDER BY a.emailaddress ASC
                    LIMIT 20;";

                    // For q = " Smith", Query becomes "Smith" and LikeQuery becomes "%smith%". A
                    // blank q gives a null Query, so the filter is skipped.
                    var query = q?.Trim() ?? string.Empty;
                    var rows = await connection.QueryAsync<dynamic>(
                        sql,
                        new
                        {
                            Query = string.IsNullOrWhiteSpace(query) ? null : query,
                            LikeQuery = $"%{query.ToLower()}%"
                        });

                    return Ok(rows.Select(u => new {
                        AutoNo = (int)u.AutoNo,
                        Email = (string)u.Email,
                        ContactName = (string)u.ContactName,
                        CellNo = (string)u.CellNo,
                        IsActive = !string.Equals((string)u.IsActive, "N", StringComparison.OrdinalIgnoreCase)
                    }));
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error searching portal users: " + ex.Message });
            }
        }
    }
}
