/*
 * Lets a staff session set a new password for a subcontractor found by email address. The handler
 * checks the verified session's role and validates the input. It then confirms that a matching
 * subsaccess row exists, hashes the password once, and writes that hash to subsaccess and
 * subwebaccessinfo on one connection.
 */
using System;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorPortalController : ControllerBase
    {
        [HttpPost("auth/reset-password")]
        public async Task<IActionResult> ResetPassword([FromBody] SubcontractorResetPasswordRequest request)
        {
            var session = _sessionTokenService.GetVerifiedSession(HttpContext);
            // The role comparison ignores case, so "Staff" also passes; both a missing session and
            // any other role get a 401.
            if (session == null || !string.Equals(session.Role, "staff", StringComparison.OrdinalIgnoreCase))
            {
                return Unauthorized(new { message = "Administrative authentication or a valid password reset token is required." });
            }

            if (string.IsNullOrWhiteSpace(request.Email))
            {
                return BadRequest(new { message = "Email address is required." });
            }
            if (string.IsNullOrWhiteSpace(request.NewPassword))
            {
                return BadRequest(new { message = "New password is required." });
            }
            // Length counts UTF-16 characters, so "abcd" passes and "abc" is rejected.
            if (request.NewPassword.Length < 4)
            {
                return BadRequest(new { message = "Password must be at least 4 characters long." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            // Verify email exists
            var emailCount = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM subsaccess WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))",
                new { Email = request.Email.Trim() });

            if (emailCount == 0)
            {
                return BadRequest(new { message = "No subcontractor account found matching this email address." });
            }

            // Hashing once and reusing the result gives both tables the same stored string.
            var hashedPassword = PasswordHasherService.HashPassword(request.NewPassword);

            // Update subcontractor access credentials and clear the reset flag
            await connection.ExecuteAsync(
                @"
                UPDATE subsaccess 
                SET password = @NewPassword, resetpassword = 'N' 
                WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))",
                new { Email = request.Email.Trim(), NewPassword = hashedPassword });

            // Update corresponding subcontractor portal web access password
            await connection.ExecuteAsync(
                @"
                UPDATE subwebaccessinfo 
                SET password = @NewPassword 
                WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))",
                new { Email = request.Email.Trim(), NewPassword = hashedPassword });

            // Success is returned even if no subwebaccessinfo row matched, because neither
            // update's row count is checked.
            return Ok(new { message = "Password updated successfully. You can now log in with your new password." });
        }
    }
}
