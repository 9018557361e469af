/*
 * Two anonymous endpoints finish the subcontractor password-reset flow. The GET endpoint checks
 * that an email and token pair matches the newest unused, unexpired row in subwebaccess_resets.
 * The POST endpoint repeats that lookup, then writes one new hash to both subsaccess and
 * subwebaccessinfo, clears the resetpassword flag, and stamps used_at so the token fails every
 * later check. Emails are trimmed and matched without regard to case, while tokens are trimmed but
 * compared exactly.
 */
using System.Linq;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.DTOs;
using Talnomex.Dashboard.Backend.Middleware;
using System;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorPortalController : ControllerBase
    {
        /// <summary>
        /// Lets the reset page test a link before it shows a password form; it only reads the reset
        /// row and never marks it used.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("auth/verify-reset-token")]
        public async Task<IActionResult> VerifyResetToken([FromQuery] string email, [FromQuery] string token)
        {
            // Blank or whitespace-only values are rejected here, so the trimmed values bound below
            // are never empty.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(token))
            {
                return BadRequest(new { success = false, message = "Email and token are required." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();

            // When several rows share the same email and token, the ORDER BY and LIMIT pick the
            // highest id. For example, with rows 7 and 12, only row 12 is judged.
            var resetRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"
                SELECT id, email, token, expires_at AS ExpiresAt, used_at AS UsedAt
                FROM subwebaccess_resets
                WHERE LOWER(TRIM(email)) = LOWER(TRIM(@Email)) AND token = @Token
                ORDER BY id DESC LIMIT 1",
                new { Email = email.Trim(), Token = token.Trim() }
            );

            // expires_at is compared against DateTime.UtcNow, so it must be stored as UTC. The
            // comparison is strict: an expiry of 10:00 passes at exactly 10:00 and fails at
            // 10:00:01.
            if (resetRecord == null || resetRecord.UsedAt != null || (DateTime)resetRecord.ExpiresAt < DateTime.UtcNow)
            {
                // A missing, used or expired row all get this one message.
                return BadRequest(new { success = false, message = "Password reset link is invalid or has expired." });
            }

            // Returns the trimmed email so the client can send it on to the confirm endpoint.
            return Ok(new { success = true, email = email.Trim() });
        }

        [AllowAnonymous]
        [HttpPost("auth/confirm-reset-password")]
        public async Task<IActionResult> ConfirmResetPassword([FromBody] SubcontractorConfirmResetRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Email))
            {
                return BadRequest(new { message = "Email address is required." });
            }

            if (string.IsNullOrWhiteSpace(request.Token))
            {
                return BadRequest(new { message = "Reset token is required." });
            }

            // Length is counted on the untrimmed value: "abcd" passes, while "abc" is rejected.
            if (string.IsNullOrWhiteSpace(request.NewPassword) || request.NewPassword.Length < 4)
            {
                return BadRequest(new { message = "Password must be at least 4 characters long." });
            }

            // The lookup is repeated because the verify call stores nothing, so the token must
            // still be valid when the form is submitted.
            using var connection = _dbConnectionFactory.CreateConnection();

            // Verify reset token from subwebaccess_resets
            var resetRecord = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"
                SELECT id, email, token, expires_at AS ExpiresAt, used_at AS UsedAt
                FROM subwebaccess_resets
                WHERE LOWER(TRIM(email)) = LOWER(TRIM(@Email)) AND token = @Token
                ORDER BY id DESC LIMIT 1",
                new { Email = request.Email.Trim(), Token = request.Token.Trim() }
            );

            if (resetRecord == null || resetRecord.UsedAt != null || (DateTime)resetRecord.ExpiresAt < DateTime.UtcNow)
            {
                return BadRequest(new { message = "This password reset link is invalid or has expired. Please request a new one." });
            }

            // Hash and update password
            var hashedPassword = Talnomex.Dashboard.Backend.Services.PasswordHasherService.HashPassword(request.NewPassword);

            // 1. Update password, clear resetpassword flag in subsaccess
            await connection.ExecuteAsync(
                @"
                UPDATE subsaccess
                SET password = @NewPassword, resetpassword = 'N'
                WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))",
                new { Email = request.Email.Trim(), NewPassword = hashedPassword }
            );

            // 2. Update password in subwebaccessinfo
            await connection.ExecuteAsync(
                @"
                UPDATE subwebaccessinfo
                SET password = @NewPassword
                WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))",
                new { Email = request.Email.Trim(), NewPassword = hashedPassword }
            );

            // 3. Mark token as used in subwebaccess_resets
            await connection.ExecuteAsync(
                @"
                UPDATE subwebaccess_resets
                SET used_at = @Now
                WHERE id = @Id",
                new { Now = DateTime.UtcNow, Id = (int)resetRecord.id }
            );


            // By this point used_at is set, so posting the same token again is rejected by the
            // check above.
            return Ok(new { message = "Password updated successfully. Please enter your credentials to log in.", email = request.Email.Trim() });
        }
    }
}
