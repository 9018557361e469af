/*
 * Handles an anonymous subcontractor request to reset a portal password. It looks the email up in
 * subsaccess, falls back to subwebaccessinfo and copies a match across, flags the account for
 * reset, stores a random token with a two-hour expiry in subwebaccess_resets, then mails that
 * token using SMTP settings read from companyinfo. Every database call shares one connection,
 * which is disposed in the finally block. Unknown addresses and mail failures both end in the same
 * 200 response as success, so the caller cannot tell these outcomes apart.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.DTOs;
using Talnomex.Dashboard.Backend.Filters;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorPortalController : ControllerBase
    {
        /// <summary>
        /// Anonymous POST endpoint; every lookup below compares the email trimmed and lower-cased
        /// on both sides.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("auth/request-password-reset")]
        public async Task<IActionResult> RequestPasswordReset([FromBody] SubcontractorForgotPasswordRequest request)
        {
            // A blank or whitespace-only email is the only input that returns 400; every later
            // path answers 200.
            if (string.IsNullOrWhiteSpace(request.Email))
            {
                return BadRequest(new { message = "Email address is required." });
            }

            // Created outside the try so the finally can dispose it; every query below runs on
            // this one connection.
            var connection = _dbConnectionFactory.CreateConnection();

            try
            {
                // Verify if the subcontractor exists in the core subsaccess table
                string checkSubsSql = "SELECT COUNT(*) FROM subsaccess WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))";
                // A count above zero means the address already exists in subsaccess, so the portal
                // table is not consulted.
                int matching = await connection.ExecuteScalarAsync<int>(checkSubsSql, new { Email = request.Email.Trim() });

                if (matching == 0)
                {
                    // Also check subwebaccessinfo for portal users who haven't been mapped to subsaccess, and map them to subsaccess
                    string checkPortalSql = "SELECT COUNT(*) FROM subwebaccessinfo WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))";
                    matching = await connection.ExecuteScalarAsync<int>(checkPortalSql, new { Email = request.Email.Trim() });

                    // INSERT IGNORE skips the row if subsaccess already holds a conflicting key,
                    // and LIMIT 1 copies at most one portal row even when several share the email;
                    // a copied row starts with resetpassword 'Y'.
                    if (matching > 0)
                    {
                        // Sync them into subsaccess if they are missing
                        string syncSql = @"
                        INSERT IGNORE INTO subsaccess (emailaddress, password, resetpassword)
                        SELECT emailaddress, password, 'Y' FROM subwebaccessinfo
                        WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email)) LIMIT 1;
                    ";
                        await connection.ExecuteAsync(syncSql, new { Email = request.Email.Trim() });
                    }
                }

                // matching is zero here only when neither table has the address; the message,
                // echoed email and 120-minute figure are the same as in the success response
                // below.
                if (matching == 0)
                {
                    // Do NOT reveal account existence for security, but return 200 OK anyway
                    return Ok(new { message = "If a registered subcontractor account matches this email address, password reset instructions have been sent.", email = request.Email.Trim(), expiresInMinutes = 120 });
                }

                // Set resetpassword = 'Y' flag in subsaccess
                string updateSql = "UPDATE subsaccess SET resetpassword = 'Y' WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))";
                // Applies to every subsaccess row whose email matches, including a row just copied
                // across.
                await connection.ExecuteAsync(updateSql, new { Email = request.Email.Trim() });

                // Generate a secure 32-character hex token
                string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                // The 16 random bytes above give 32 lower-case hex characters; created_at and
                // expires_at are both UTC and two hours apart, so a request at 10:00 UTC expires
                // at 12:00 UTC.
                DateTime nowUtc = DateTime.UtcNow;
                DateTime expiresUtc = nowUtc.AddHours(2);

                // Store the reset token in subwebaccess_resets
                string resetInsertSql = @"
                INSERT INTO subwebaccess_resets (email, token, expires_at, created_at)
                VALUES (@Email, @Token, @ExpiresAt, @CreatedAt)";

                // Each request inserts a new row; earlier token rows for the same email are not
                // touched here.
                await connection.ExecuteAsync(resetInsertSql, new
                {
                    Email = request.Email.Trim(),
                    Token = token,
                    ExpiresAt = expiresUtc,
                    CreatedAt = nowUtc
                });

                // Read SMTP settings from companyinfo and send outbound reset email
                try
                {
                    // Only the first companyinfo row is read; if there is none, companyData is
                    // null and the null-conditional chains below fall back to their defaults.
                    var companyInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT MAILSERVER, MAILSERVERPORT, MAILSERVERAUTH, MAILSERVERUSER, MAILSERVERPASS, MAILSERVERSSL, emailaddress, compemail, companyname
                    FROM companyinfo LIMIT 1;");

                    dynamic companyData = companyInfo;
                    string host = companyData?.MAILSERVER?.ToString()?.Trim() ?? "";
                    // A null port column gives 587; any other value goes through Convert.ToInt32,
                    // and a value it cannot convert throws into the catch below.
                    int port = companyData?.MAILSERVERPORT != null ? Convert.ToInt32(companyData.MAILSERVERPORT) : 587;
                    // SSL is on only for a case-insensitive "Y"; null or any other text leaves it
                    // off.
                    bool ssl = string.Equals(companyData?.MAILSERVERSSL?.ToString(), "Y", StringComparison.OrdinalIgnoreCase);
                    string username = companyData?.MAILSERVERUSER?.ToString() ?? "";
                    string password = companyData?.MAILSERVERPASS?.ToString() ?? "";
                    string companyName = companyData?.companyname?.ToString()?.Trim() ?? "TalnoMex Sub Contractor Portal";
                    string fromEmail = SmtpEmailHelper.ResolveFromAddress(companyData?.emailaddress?.ToString(), companyData?.compemail?.ToString(), username);

                    // An empty or missing MAILSERVER skips sending entirely, yet the method still
                    // returns the success response.
                    if (!string.IsNullOrWhiteSpace(host))
                    {
                        // Origin is preferred; Referer is used only when Origin is absent.
                        string referer = Request.Headers["Origin"].FirstOrDefault() ?? Request.Headers["Referer"].FirstOrDefault();
                        string pathBase = Request.PathBase.HasValue ? Request.PathBase.Value.TrimEnd('/') : "";
                        // The portal's address comes from the settings, never from the request's Host
                        string baseUrl = (_configuration["SubcontractorPortal:BaseUrl"] ?? "").Trim().TrimEnd('/');

                        if (!string.IsNullOrWhiteSpace(referer) && Uri.TryCreate(referer, UriKind.Absolute, out var refUri)
                            && (refUri.Scheme == Uri.UriSchemeHttp || refUri.Scheme == Uri.UriSchemeHttps)
                            && Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
                            && string.Equals(refUri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase))
                        {
                            baseUrl = $"{refUri.Scheme}://{refUri.Authority}{pathBase}".TrimEnd('/');
                        }

                        // Email and token are URI-escaped so characters such as + or @ in the
                        // address survive in the query string.
                        string resetLink = $"{baseUrl}/subcontractor/login?mode=set-new-password&email={Uri.EscapeDataString(request.Email.Trim())}&token={Uri.EscapeDataString(token)}";
                        // Without a configured portal address the mail carries the token alone
                        string resetButton = baseUrl.Length == 0 ? "" : $@"
                                <p style='text-align: center; margin: 24px 0;'>
                                    <a href='{resetLink}' style='display: inline-block; background: #0284c7; color: #ffffff; text-decoration: none; font-weight: bold; padding: 12px 28px; border-radius: 8px; font-size: 14px;'>Reset Password Now</a>
                                </p>";

                        string subject = $"Sub Contractor Password Reset - {companyName}";
                        // Company name, email and token are HTML-encoded before insertion, while
                        // resetButton is inserted as raw HTML.
                        string htmlBody = $@"
                        <div style='font-family: Arial, sans-serif; color: #1e293b; max-width: 600px; margin: auto; padding: 24px; border: 1px solid #e2e8f0; border-radius: 14px; background: #ffffff;'>
                            <div style='background: linear-gradient(135deg, #15314e, #0284c7); padding: 20px 24px; border-radius: 10px; color: white;'>
                                <h2 style='margin: 0; font-size: 18px;'>{System.Net.WebUtility.HtmlEncode(companyName)}</h2>
                                <p style='margin: 4px 0 0 0; font-size: 12px; opacity: 0.9;'>Sub Contractor Password Reset</p>
                            </div>
                            <div style='padding: 24px 8px; font-size: 14px; line-height: 1.6;'>
                                <p>We received a request to reset the password for your Sub Contractor Portal account (<strong>{System.Net.WebUtility.HtmlEncode(request.Email.Trim())}</strong>).</p>
                                <div style='margin: 20px 0; padding: 16px; background: #f8fafc; border: 1px dashed #cbd5e1; border-radius: 10px; text-align: center;'>
                                    <div style='font-size: 11px; text-transform: uppercase; letter-spacing: 1px; color: #64748b; margin-bottom: 6px;'>Your Reset Token</div>
                                    <div style='font-size: 18px; font-weight: bold; font-family: monospace; letter-spacing: 1px; color: #0f172a;'>{System.Net.WebUtility.HtmlEncode(token)}</div>
                                </div>{resetButton}
                                <p style='font-size: 12px; color: #64748b;'>This reset link and token will expire in 2 hours.</p>
                            </div>
                        </div>";

                        // The send is awaited with a 25-second timeout, so a slow mail server
                        // delays the HTTP response by up to that long.
                        await SmtpEmailHelper.SendEmailAsync(
                            host,
                            port,
                            ssl,
                            username,
                            password,
                            fromEmail,
                            companyName,
                            new[] { request.Email.Trim() },
                            subject,
                            htmlBody,
                            timeoutMs: 25000);
                    }
                }
                catch (Exception emailEx)
                {
                    // Any exception from reading settings or sending is written to the console and
                    // dropped, so the token row stays stored and the caller still gets 200.
                    Console.WriteLine($"[WARNING] Failed to dispatch subcontractor password reset email: {emailEx.Message}");
                }

                return Ok(new { message = "If a registered subcontractor account matches this email address, password reset instructions have been sent.", email = request.Email.Trim(), expiresInMinutes = 120 });
            }
            finally
            {
                // Runs on every return path, including the early not-found response.
                connection?.Dispose();
            }
        }
    }
}
