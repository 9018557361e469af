/*
 * Exposes HTTP endpoints, keyed by a supplier code, that read and manage portal login accounts in
 * subsaccess, their links to supplier codes in subscompany, and the per-supplier subwebaccess flag
 * in subgeneralinfo. Each action opens its own connection from the shared factory, trims and
 * upper-cases the route code, and compares it with trimmed database columns. The add, update and
 * delete actions finish by calling GetSupplierPortalUsers, so the client gets back the refreshed
 * user list together with the access flag. Linking a user turns the flag on, and removing the last
 * link to a code turns it off. The toggle endpoint sets the flag directly and does not touch any
 * links.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System.Security.Cryptography;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SuppliersController : ControllerBase
    {
        /// <summary>
        /// Returns the users linked to the code, each with the other codes it is also linked to,
        /// plus the supplier's portal flag. A code that matches nothing yields an empty list and
        /// "N".
        /// </summary>
        [HttpGet("{code}/portal-users")]
        public async Task<IActionResult> GetSupplierPortalUsers(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return BadRequest(new { error = "Account Code is required" });

            try
            {
                // The using declaration disposes the connection when the method returns, on both
                // the success path and the error path.
                using var connection = _dbConnectionFactory.CreateConnection();

                // The other actions normalise the code the same way, so " ab12 " and "AB12" reach
                // SQL as the same parameter.
                var cleanCode = code.Trim().ToUpper();

                // 1. Get users linked to this company account
                var usersSql = @"
                    SELECT 
                        a.autono AS AutoNo,
                        a.emailaddress AS Email,
                        a.contact_name AS ContactName,
                        a.cellno AS CellNo,
                        COALESCE(a.resetpassword, 'N') AS ResetPassword,
                        COALESCE(a.is_active, 'Y') AS IsActive,
                        a.created_at AS CreatedAt,
                        a.last_login AS LastLogin
                    FROM subsaccess a
                    INNER JOIN subscompany c ON c.subsaccessno = a.autono
                    WHERE TRIM(c.subscode) = @Code
                    ORDER BY a.emailaddress ASC;";

                // Rows come back as dynamic objects. The loop below casts each column to its DTO
                // type by hand.
                var dbUsers = (await connection.QueryAsync(usersSql, new { Code = cleanCode })).ToList();

                var result = new List<SubcontractorPortalUserDto>();
                foreach (dynamic u in dbUsers)
                {
                    // The loop runs one extra query per user. The work grows with the number of
                    // linked users, and all of it uses the same open connection.
                    int userId = (int)u.AutoNo;

                    // The current code is excluded, so OtherLinkedCompanies lists only the other
                    // suppliers that share this login.
                    var linksSql = @"
                        SELECT DISTINCT subscode 
                        FROM subscompany 
                        WHERE subsaccessno = @UserId AND TRIM(subscode) <> @Code";
                    var linkedCodes = (await connection.QueryAsync<string>(linksSql, new { UserId = userId, Code = cleanCode })).ToList();

                    // The SQL COALESCE defaults let these flags be read simply. A NULL
                    // resetpassword becomes "N" and so false, and a NULL is_active becomes "Y" and
                    // so true. Only an "N" in either case marks the user inactive.
                    result.Add(new SubcontractorPortalUserDto
                    {
                        AutoNo = userId,
                        Email = (string)u.Email,
                        ContactName = (string)u.ContactName,
                        CellNo = (string)u.CellNo,
                        ResetPassword = string.Equals((string)u.ResetPassword, "Y", StringComparison.OrdinalIgnoreCase),
                        IsActive = !string.Equals((string)u.IsActive, "N", StringComparison.OrdinalIgnoreCase),
                        CreatedAt = (DateTime?)u.CreatedAt,
                        LastLogin = (DateTime?)u.LastLogin,
                        OtherLinkedCompanies = linkedCodes
                    });
                }

                // 2. Get the globally shared portal access status flag of this supplier
                var statusSql = @"
                    SELECT COALESCE(subwebaccess, 'N') FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1;";
                // ExecuteScalarAsync gives null when no subgeneralinfo row matches, and the ??
                // then reports "N". The COALESCE only covers a matching row whose column is NULL.
                string portalAccess = await connection.ExecuteScalarAsync<string>(statusSql, new { Code = cleanCode }) ?? "N";

                return Ok(new
                {
                    portalAccessStatus = portalAccess,
                    users = result
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error retrieving portal users: " + ex.Message });
            }
        }

        /// <summary>
        /// Either links an existing account chosen by SubsAccessNo, or creates or updates an
        /// account by email and then links it. In both cases it enables portal access for the code.
        /// </summary>
        [HttpPost("{code}/portal-users")]
        public async Task<IActionResult> AddOrLinkSupplierPortalUser(string code, [FromBody] SavePortalUserRequest request)
        {
            if (string.IsNullOrWhiteSpace(code))
                 return BadRequest(new { error = "Account Code is required" });

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var cleanCode = code.Trim().ToUpper();
                // A missing, zero or negative SubsAccessNo selects the path that creates a user by
                // email.
                int userId = request.SubsAccessNo ?? 0;

                // An existing account is only checked for existence here. None of its fields are
                // changed on this path.
                if (userId > 0)
                {
                    // Check if user exists
                    var userExists = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM subsaccess WHERE autono = @Id", new { Id = userId });
                    if (userExists == 0)
                        return NotFound(new { error = "Selected portal user does not exist." });
                }
                else
                {
                    // An email address is required for a new user
                    if (string.IsNullOrWhiteSpace(request.Email))
                        return BadRequest(new { error = "Email address is required." });

                    // The email is lower-cased here and matched against LOWER(TRIM(emailaddress))
                    // in the upsert. Differences in case or spacing therefore resolve to the same
                    // row.
                    string email = request.Email.Trim().ToLower();
                    // With no password supplied, 12 random bytes are Base64-encoded. That gives a
                    // 16-character password, which is then hashed like any other.
                    string pwd = !string.IsNullOrWhiteSpace(request.Password) ? request.Password : Convert.ToBase64String(RandomNumberGenerator.GetBytes(12));
                    string hd = PasswordHasherService.HashPassword(pwd);

                    // This is MySQL upsert syntax. When the insert hits an existing unique key,
                    // the stored password and resetpassword are kept, contact_name and cellno are
                    // only replaced by non-null values, and is_active is always overwritten. The
                    // trailing SELECT supplies the autono read as the scalar, whether the row was
                    // inserted or already existed.
                    var upsertSql = @"
                        INSERT INTO subsaccess (emailaddress, contact_name, cellno, password, resetpassword, is_active, created_at)
                        VALUES (@Email, @ContactName, @CellNo, @Password, @ResetPassword, @IsActive, NOW())
                        ON DUPLICATE KEY UPDATE 
                            contact_name = COALESCE(VALUES(contact_name), contact_name),
                            cellno = COALESCE(VALUES(cellno), cellno),
                            is_active = VALUES(is_active);
                        SELECT autono FROM subsaccess WHERE LOWER(TRIM(emailaddress)) = @Email LIMIT 1;";

                    userId = await connection.ExecuteScalarAsync<int>(upsertSql, new
                    {
                        Email = email,
                        ContactName = request.ContactName?.Trim(),
                        CellNo = request.CellNo?.Trim(),
                        Password = hd,
                        ResetPassword = request.ResetPassword ? "Y" : "N",
                        IsActive = request.IsActive ? "Y" : "N"
                    });
                }

                // 2. Link user to this specific company code using INSERT IGNORE
                var linkSql = @"
                    INSERT IGNORE INTO subscompany (subsaccessno, subscode)
                    VALUES (@UserId, @SubCode);";
                // With INSERT IGNORE, a link that already exists under a unique key is skipped
                // instead of raising an error, so this call can be repeated.
                await connection.ExecuteAsync(linkSql, new { UserId = userId, SubCode = cleanCode });

                // 3. Automatically turn on the global portal toggle for this company
                var updateStatusSql = @"
                    UPDATE subgeneralinfo SET subwebaccess = 'Y' WHERE TRIM(CRNUMBER) = @Code;";
                // This runs on every add, so portal access is switched back on even if the toggle
                // endpoint had turned it off.
                await connection.ExecuteAsync(updateStatusSql, new { Code = cleanCode });

                // The raw route code is passed on. GetSupplierPortalUsers trims and upper-cases it
                // again.
                return await GetSupplierPortalUsers(code);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error adding/linking portal user: " + ex.Message });
            }
        }

        /// <summary>
        /// Edits the account only after confirming that it is linked to this supplier code. A user
        /// belonging solely to another supplier gets a 404.
        /// </summary>
        [HttpPut("{code}/portal-users/{subsAccessNo}")]
        public async Task<IActionResult> UpdateSupplierPortalUser(string code, int subsAccessNo, [FromBody] SavePortalUserRequest request)
        {
            if (string.IsNullOrWhiteSpace(code))
            return BadRequest(new { error = "Account Code is required" });

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var cleanCode = code.Trim().ToUpper();

                var linkedCount = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) FROM subscompany WHERE subsaccessno = @Id AND TRIM(subscode) = @Code;", new { Id = subsAccessNo, Code = cleanCode });
                if (linkedCount == 0)
                    return NotFound(new { error = "Portal user is not linked to this supplier." });

                string email = request.Email?.Trim().ToLower() ?? string.Empty;
                // A blank password or the "********" placeholder leaves the stored hash unchanged.
                // For example, a form that echoes "********" back produces hd = null and no
                // password clause.
                bool updatePassword = !string.IsNullOrWhiteSpace(request.Password) && request.Password != "********";
                string hd = updatePassword ? PasswordHasherService.HashPassword(request.Password) : null;

                // Only fixed fragments are concatenated into the SQL; every value stays a
                // parameter. Unlike the upsert, null ContactName or CellNo values overwrite the
                // stored columns with NULL.
                var updateSql = @"
                    UPDATE subsaccess SET
                        contact_name = @ContactName,
                        cellno = @CellNo,
                        resetpassword = @ResetPassword,
                        is_active = @IsActive" + 
                        (!string.IsNullOrWhiteSpace(email) ? ", emailaddress = @Email" : "") + 
                        (updatePassword ? ", password = @Password" : "") + @"
                    WHERE autono = @Id;";

                // Email and Password are always supplied. They are ignored when their clauses were
                // left out of the SQL.
                await connection.ExecuteAsync(updateSql, new
                {
                    Id = subsAccessNo,
                    ContactName = request.ContactName?.Trim(),
                    CellNo = request.CellNo?.Trim(),
                    ResetPassword = request.ResetPassword ? "Y" : "N",
                    IsActive = request.IsActive ? "Y" : "N",
                    Email = email,
                    Password = hd
                });

                return await GetSupplierPortalUsers(code);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error updating portal user: " + ex.Message });
            }
        }

        /// <summary>
        /// Sets a new password for a user linked to this code. ForceResetOnLogin is stored as the
        /// resetpassword flag that the list endpoint reports.
        /// </summary>
        [HttpPost("{code}/portal-users/{subsAccessNo}/change-password")]
        public async Task<IActionResult> ChangePortalUserPassword(string code, int subsAccessNo, [FromBody] ChangePortalUserPasswordRequest request)
        {
            if (string.IsNullOrWhiteSpace(code))
                return BadRequest(new { error = "Account Code is required" });

            if (string.IsNullOrWhiteSpace(request.NewPassword))
                return BadRequest(new { error = "New password cannot be empty." });

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var cleanCode = code.Trim().ToUpper();

                var linkedCount = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) FROM subscompany WHERE subsaccessno = @Id AND TRIM(subscode) = @Code;", new { Id = subsAccessNo, Code = cleanCode });
                if (linkedCount == 0)
                    return NotFound(new { error = "Portal user is not linked to this supplier." });

                // The hash is computed only after the blank check and the link check have passed.
                string hd = PasswordHasherService.HashPassword(request.NewPassword);

                var updateSql = @"
                    UPDATE subsaccess SET 
                        password = @Password,
                        resetpassword = @ResetPassword
                    WHERE autono = @Id;";

                // The password and the reset flag change in one statement. The other account
                // fields stay untouched.
                await connection.ExecuteAsync(updateSql, new
                {
                    Id = subsAccessNo,
                    Password = hd,
                    ResetPassword = request.ForceResetOnLogin ? "Y" : "N"
                });

                return Ok(new { error = "Portal user password updated successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error setting password: " + ex.Message });
            }
        }

        /// <summary>
        /// Removes only the link between the user and this code. The subsaccess row and the user's
        /// links to other codes remain.
        /// </summary>
        [HttpDelete("{code}/portal-users/{subsAccessNo}")]
        public async Task<IActionResult> DeleteSupplierPortalUser(string code, int subsAccessNo)
        {
            if (string.IsNullOrWhiteSpace(code))
                return BadRequest(new { error = "Account Code is required" });

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var cleanCode = code.Trim().ToUpper();

                // 1. Unlink this user from this specific supplier code (subscompany)
                var unlinkSql = @"
                    DELETE FROM subscompany 
                    WHERE subsaccessno = @SubsAccessNo AND TRIM(subscode) = @Code;";
                // A user who was not linked affects zero rows. The method still goes on to return
                // the current list.
                await connection.ExecuteAsync(unlinkSql, new { SubsAccessNo = subsAccessNo, Code = cleanCode });

                // 2. Check if there are any other users still linked to this specific company code
                var remainingCount = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) FROM subscompany WHERE TRIM(subscode) = @Code;", new { Code = cleanCode });

                // The count runs after the delete, so removing the last linked user leaves zero
                // rows and disables portal access for the code.
                if (remainingCount == 0)
                {
                    // No one else is linked to this company now, turn off portal access globally
                    await connection.ExecuteAsync(@"
                        UPDATE subgeneralinfo SET subwebaccess = 'N' WHERE TRIM(CRNUMBER) = @Code;", new { Code = cleanCode });
                }

                // The refreshed list no longer contains the unlinked user, and the flag it returns
                // reflects any change made above.
                return await GetSupplierPortalUsers(code);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error unlinking portal user: " + ex.Message });
            }
        }

        /// <summary>
        /// Sets the supplier's portal flag directly. It does not check or change any user links.
        /// </summary>
        [HttpPut("{code}/portal-access-status")]
        public async Task<IActionResult> TogglePortalAccessStatus(string code, [FromBody] Dictionary<string, string> payload)
        {
            if (string.IsNullOrWhiteSpace(code))
                return BadRequest(new { error = "Account Code is required" });

            try
            {
                // Anything other than a "status" value of "Y" in any case counts as "N". A null
                // payload, a missing key or "yes" all give "N", while "y" gives "Y".
                string status = payload != null && payload.TryGetValue("status", out var s) && string.Equals(s, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

                using var connection = _dbConnectionFactory.CreateConnection();

                // When no subgeneralinfo row matches the code, this updates nothing. The action
                // still reports success.
                await connection.ExecuteAsync(@"
                    UPDATE subgeneralinfo SET subwebaccess = @Status WHERE TRIM(CRNUMBER) = @Code;", new { Status = status, Code = code.Trim().ToUpper() });

                return Ok(new { message = "Portal access " + (status == "Y" ? "enabled" : "disabled") + " successfully.", status = status });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Error updating portal status: " + ex.Message });
            }
        }
    }
}
