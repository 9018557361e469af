/*
 * Signs a user in against the workemail table using a user code, email or name plus a password. A
 * reserved support identifier is checked only through VerifySupportPasswordAsync and never queries
 * the table. For other identifiers, up to ten matching rows are fetched, ranked so that a code
 * match comes first. Each row is tried in turn against the password. The first row that matches
 * must have dashboard or mobile access, may have a new hash written back, and becomes the result.
 * Rejections throw InvalidOperationException with a message meant for the user.
 */
using System.Data.Common;
using Dapper;
using MySqlConnector;
using JALRODEX.Terminal.Core.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using System.Linq;

namespace JALRODEX.Terminal.Data;

public partial class CloudRepository
{
    public async Task<ShiftUserAuthResult> AuthenticateWorkEmailUserAsync(string userIdentifier, string password)
    {
        // The identifier must contain a non-space character, but the password only has to be
        // non-empty, so a password made only of spaces still gets through this check.
        if (string.IsNullOrWhiteSpace(userIdentifier) || string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Please enter both your Email Address / User Code and Password.");
        }

        string rawIdentifier = userIdentifier.Trim();
        // For input " ab 12 ", rawIdentifier is "ab 12" and cleanIdentifier is "ab12".
        string cleanIdentifier = rawIdentifier.Replace(" ", "");
        
        // The comparison uses the space-stripped form, so "sup port" is also treated as the
        // support account.
        if (string.Equals(cleanIdentifier, "SUPPORT", StringComparison.OrdinalIgnoreCase) || 
            string.Equals(cleanIdentifier, "support@vendor.example", StringComparison.OrdinalIgnoreCase))
        {
            bool isSupportValid = await VerifySupportPasswordAsync(password);
            if (!isSupportValid)
                throw new InvalidOperationException("Invalid email address / user code or password.");

            return new ShiftUserAuthResult
            {
                UserCode = "SUPPORT",
                UserName = "Talnomex Support",
                Email = "support@vendor.example",
                DisplayLabel = "Talnomex Support (SUPPORT)"
            };
        }

        // One connection serves the column check, the lookup query and the hash update, and it is
        // disposed when the method returns.
        using var conn = CreateConnection();
        try 
        { 
            await Talnomex.Dashboard.Backend.Services.PasswordHasherService.EnsurePasswordHashColumnAsync(conn); 
        } 
        catch { }

        // Fetch candidates matching code, email or name, ordered to prioritize exact code match first
        List<dynamic> candidates;
        try
        {
            // Code and space-stripped email are compared with @Clean, while exact email and name
            // are compared with @Raw. COALESCE makes NULL columns compare as empty strings. Rows
            // with equal rank come back in no defined order, and past ten rows the rest are never
            // tried.
            var raw = await conn.QueryAsync<dynamic>(@"
                SELECT 
                    TRIM(COALESCE(SLNCODE, '')) AS UserCode,
                    TRIM(COALESCE(SLNNAME, '')) AS UserName,
                    TRIM(COALESCE(EMAIL, '')) AS Email,
                    PASSWORD AS LegacyPassword,
                    password_hash AS PasswordHash,
                    COALESCE(access_dashboard, 1) AS AccessDashboard,
                    COALESCE(access_mobile_app, 0) AS AccessMobileApp
                FROM workemail
                WHERE UPPER(TRIM(COALESCE(SLNCODE, ''))) = UPPER(@Clean)
                   OR UPPER(TRIM(COALESCE(EMAIL, ''))) = UPPER(@Raw)
                   OR UPPER(REPLACE(TRIM(COALESCE(EMAIL, '')), ' ', '')) = UPPER(@Clean)
                   OR UPPER(TRIM(COALESCE(SLNNAME, ''))) = UPPER(@Raw)
                ORDER BY
                    CASE
                        WHEN UPPER(TRIM(COALESCE(SLNCODE, ''))) = UPPER(@Clean) THEN 0
                        WHEN UPPER(REPLACE(TRIM(COALESCE(EMAIL, '')), ' ', '')) = UPPER(@Clean) THEN 1
                        ELSE 2
                    END ASC
                LIMIT 10;", new { Clean = cleanIdentifier, Raw = rawIdentifier });
            candidates = raw.ToList();
        }
        catch (DbException ex) when (ex.Message.Contains("password_hash", StringComparison.OrdinalIgnoreCase))
        {
            // Fallback if password_hash column missing
            var fallbackRaw = await conn.QueryAsync<dynamic>(@"
                SELECT 
                    TRIM(COALESCE(SLNCODE, '')) AS UserCode,
                    TRIM(COALESCE(SLNNAME, '')) AS UserName,
                    TRIM(COALESCE(EMAIL, '')) AS Email,
                    PASSWORD AS LegacyPassword,
                    '' AS PasswordHash,
                    1 AS AccessDashboard,
                    0 AS AccessMobileApp
                FROM workemail
                WHERE UPPER(TRIM(COALESCE(SLNCODE, ''))) = UPPER(@Clean)
                   OR UPPER(TRIM(COALESCE(EMAIL, ''))) = UPPER(@Raw)
                   OR UPPER(REPLACE(TRIM(COALESCE(EMAIL, '')), ' ', '')) = UPPER(@Clean)
                   OR UPPER(TRIM(COALESCE(SLNNAME, ''))) = UPPER(@Raw)
                ORDER BY
                    CASE
                        WHEN UPPER(TRIM(COALESCE(SLNCODE, ''))) = UPPER(@Clean) THEN 0
                        WHEN UPPER(REPLACE(TRIM(COALESCE(EMAIL, '')), ' ', '')) = UPPER(@Clean) THEN 1
                        ELSE 2
                    END ASC
                LIMIT 10;", new { Clean = cleanIdentifier, Raw = rawIdentifier });
            // This shape has an empty hash and access values that allow dashboard use, so the
            // later loop reads the same columns either way.
            candidates = fallbackRaw.ToList();
        }

        // An unknown identifier gets the same message as a wrong password.
        if (candidates.Count == 0)
        {
            throw new InvalidOperationException("Invalid email address / user code or password.");
        }

        // Iterate candidates and verify password
        foreach (var c in candidates)
        {
            // A NULL column arrives as null on the dynamic row, and the ?? turns it into an empty
            // string before trimming.
            string code = Convert.ToString(c.UserCode ?? "").Trim();
            string name = Convert.ToString(c.UserName ?? "").Trim();
            string email = Convert.ToString(c.Email ?? "").Trim();
            
            string? hashed = c.PasswordHash != null ? Convert.ToString(c.PasswordHash) : null;
            
            string? plain = c.LegacyPassword != null ? Convert.ToString(c.LegacyPassword) : null;

            bool isMatch = Talnomex.Dashboard.Backend.Services.PasswordHasherService.VerifyUserPassword(password, hashed, plain, out bool requiresUpgrade);
            
            // Also try trimmed version of supplied password in case of trailing spaces
            if (!isMatch && password != password.Trim())
            {
                // With "secret " typed, this second attempt checks "secret". requiresUpgrade is
                // taken from this call and replaces the first result.
                isMatch = Talnomex.Dashboard.Backend.Services.PasswordHasherService.VerifyUserPassword(password.Trim(), hashed, plain, out requiresUpgrade);
            }
            
            if (isMatch)
            {
                // Permission Check: At least one access must be enabled
                int accessDash = Convert.ToInt32(c.AccessDashboard ?? 1);
                int accessMobile = Convert.ToInt32(c.AccessMobileApp ?? 0);
                // A row with a matching password but both flags at 0 throws here and ends the
                // loop, so any later candidates are not tried.
                if (accessDash == 0 && accessMobile == 0)
                {
                    throw new InvalidOperationException("Your user account does not have permission to access Talnomex Dashboard. Please contact your system administrator.");
                }

                // Pull-down upgrade: if they logged in with plain text, hash it and save it!
                if (requiresUpgrade && !string.IsNullOrWhiteSpace(code))
                {
                    try
                    {
                        string newHash = Talnomex.Dashboard.Backend.Services.PasswordHasherService.HashPassword(password);
                        // The update is keyed by SLNCODE alone, which is why it is skipped when
                        // the matched row has a blank code.
                        await conn.ExecuteAsync("UPDATE workemail SET password_hash = @PasswordHash WHERE SLNCODE = @SlnCode;", new { PasswordHash = newHash, SlnCode = code });
                    }
                    catch { }
                }

                // UserName falls back to the code when the stored name is blank.
                return new ShiftUserAuthResult
                {
                    UserCode = code,
                    UserName = !string.IsNullOrWhiteSpace(name) ? name : code,
                    Email = email,
                    DisplayLabel = FormatWorkEmailDisplayLabel(code, name, email)
                };
            }
        }

        // Reached when rows were found but none of them accepted the password in either its
        // original or its trimmed form.
        throw new InvalidOperationException("Invalid email address / user code or password.");
    }
}
