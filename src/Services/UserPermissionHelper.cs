/*
 * Decides whether the caller of an HTTP request may use user administration, audit log viewing,
 * load document deletion or subcontractor load verification. Every public check first resolves the
 * caller through ResolveCallerIdentity, which accepts only staff-role sessions, and denies when no
 * verified identity comes back. Fixed service identities are then granted without touching the
 * database. Otherwise one workemail row, matched by code or email, decides through its permission
 * columns; a maxorderconfirmamount of -1 grants every check, and any exception during the lookup
 * denies. No state is kept between calls; each check opens and disposes its own connection.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services
{
    public static class UserPermissionHelper
    {
        /// <summary>
        /// Returns the caller's trimmed user code and email with a flag that is true only when a
        /// staff-role session with a non-blank code was found; a false flag comes with two empty
        /// strings. Request items are consulted before the session token service, so claims stored
        /// earlier in the request win over a fresh lookup.
        /// </summary>
        private static (string UserCode, string Email, bool IsTokenVerified) ResolveCallerIdentity(HttpRequest request)
        {
            // 1) Fast path: verified session claims already stored for this request
            if (request.HttpContext?.Items.TryGetValue("VerifiedSessionClaims", out var itemObj) ?? false)
            {
                // An item of another type, a non-staff role or a blank code does not return here;
                // control falls through to the token service. The role comparison ignores case, so
                // "Staff" also passes.
                if (itemObj is SessionClaims claims
                    && string.Equals(claims.Role, "staff", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(claims.UserCode))
                {
                    // A null email becomes empty so callers can test it with IsNullOrWhiteSpace
                    // and pass it as a non-null query parameter.
                    return (claims.UserCode.Trim(), (claims.Email ?? string.Empty).Trim(), true);
                }
            }

            // 2) Fallback: ask the session token service for the verified session.
            var tokenService = request.HttpContext?.RequestServices?.GetService(typeof(ISessionTokenService)) as ISessionTokenService;
            // With no HttpContext or no registered service, tokenService is null, the call is
            // skipped by the null-conditional operator and verified stays null.
            var verified = tokenService?.GetVerifiedSession(request.HttpContext!);
            if (verified != null
                && string.Equals(verified.Role, "staff", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(verified.UserCode))
            {
                return (verified.UserCode.Trim(), (verified.Email ?? string.Empty).Trim(), true);
            }

            // Empty values with a false flag make every public check return false.
            return (string.Empty, string.Empty, false);
        }

        /// <summary>
        /// Grants user administration in this order: service identity from the session, SUPPORT or
        /// ADMIN in the stored SLNCODE, a -1 maxorderconfirmamount, then the access_user_management
        /// flag.
        /// </summary>
        public static async Task<bool> IsSystemOrUserAdminAsync(HttpRequest request, Backend.Database.DbConnectionFactory dbConnectionFactory)
        {
            var (identifier, identifierEmail, isTokenVerified) = ResolveCallerIdentity(request);
            // A false flag means no staff session was found, so the caller is denied before any
            // database work.
            if (!isTokenVerified || (string.IsNullOrWhiteSpace(identifier) && string.IsNullOrWhiteSpace(identifierEmail))) return false;

            // Fast path: known service identities always have access
            if (string.Equals(identifier, "SUPPORT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(identifier, "ADMIN", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(identifierEmail, "support@talnomex.co.za", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                // The connection is disposed when the try block exits, including when an exception
                // is thrown.
                using var connection = dbConnectionFactory.CreateConnection();
                // Look up the caller's permission row
                var systemRec = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        SLNCODE,
                        EMAIL,
                        COALESCE(access_user_management, 0) AS AccessUserManagement,
                        COALESCE(access_audit_logs, 0) AS AccessAuditLogs,
                        COALESCE(maxorderconfirmamount, 0) AS MaxOrderConfirmAmount
                    FROM workemail 
                    WHERE (SLNCODE = @UserCode AND @UserCode != '')
                       OR (EMAIL = @UserEmail AND @UserEmail != '')
                       OR (EMAIL = @UserCode AND @UserCode != '')
                    LIMIT 1",
                    new { UserCode = identifier, UserEmail = identifierEmail });

                if (systemRec == null) return false; // Not found = no access

                // SUPPORT / ADMIN codes are always admins.
                var workPcNameMysql = (string)(systemRec.SLNCODE ?? string.Empty);
                // The stored code is checked too, so a caller who matched by email to a SUPPORT or
                // ADMIN row is granted even though their session code differs.
                if (string.Equals(workPcNameMysql, "SUPPORT", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(workPcNameMysql, "ADMIN", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Example: a stored -1 converts to -1m and grants; 0, including a NULL column
                // turned into 0 by COALESCE, or 5000 falls through to the flag.
                if (Convert.ToDecimal(systemRec.MaxOrderConfirmAmount ?? 0) == -1) return true;
                // Convert.ToBoolean treats any non-zero number as true, so 1 grants and 0 denies;
                // a value that cannot be converted throws and is caught below.
                return Convert.ToBoolean(systemRec.AccessUserManagement);
            }
            catch
            {
                // Connection, query or conversion failures deny instead of reaching the caller.
                return false;
            }
        }
        /// <summary>
        /// Grants audit log viewing when access_audit_logs or access_user_management is set. The
        /// row's SLNCODE is selected but not compared with SUPPORT or ADMIN here, so only the
        /// session identity gets that shortcut in this check.
        /// </summary>
        public static async Task<bool> CanViewAuditLogsAsync(HttpRequest request, Database.DbConnectionFactory dbConnectionFactory)
        {
            var (identifier, identifierEmail, isTokenVerified) = ResolveCallerIdentity(request);
            if (!isTokenVerified || (string.IsNullOrWhiteSpace(identifier) && string.IsNullOrWhiteSpace(identifierEmail))) return false;

            // Fast path: known service identities always have access
            if (string.Equals(identifier, "SUPPORT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(identifier, "ADMIN", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(identifierEmail, "support@talnomex.co.za", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                using var connection = dbConnectionFactory.CreateConnection();
                // As in every check, the code is matched against SLNCODE, the email against EMAIL,
                // and the code against EMAIL for callers whose code is an email address; the != ''
                // guards stop an empty parameter from matching rows whose column is empty.
                var employee = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        SLNCODE,
                        COALESCE(access_audit_logs, 0) AS AccessAuditLogs,
                        COALESCE(access_user_management, 0) AS AccessUserManagement,
                        COALESCE(maxorderconfirmamount, 0) AS MaxOrderConfirmAmount
                    FROM workemail 
                    WHERE (SLNCODE = @UserCode AND @UserCode != '')
                       OR (EMAIL = @UserEmail AND @UserEmail != '')
                       OR (EMAIL = @UserCode AND @UserCode != '')
                    LIMIT 1",
                    new { UserCode = identifier, UserEmail = identifierEmail });

                if (employee == null) return false;

                // The -1 amount grants before either flag is read.
                if (Convert.ToDecimal(employee.MaxOrderConfirmAmount ?? 0) == -1) return true;

                var canAccess = Convert.ToBoolean(employee.AccessAuditLogs);

                // Example: access_audit_logs 0 with access_user_management 1 still returns true,
                // so user administrators can read audit logs.
                return canAccess || Convert.ToBoolean(employee.AccessUserManagement);
            }
            catch
            {
                // Any failure during the lookup denies.
                return false;
            }
        }

        /// <summary>
        /// Grants deletion of load documents when access_delete_load_documents or
        /// access_user_management is set, after the same service-identity, stored-code and -1
        /// shortcuts as the admin check.
        /// </summary>
        public static async Task<bool> CanDeleteDocumentsAsync(HttpRequest request, Backend.Database.DbConnectionFactory dbConnectionFactory)
        {
            var (identifier, identifierEmail, isTokenVerified) = ResolveCallerIdentity(request);
            if (!isTokenVerified || (string.IsNullOrWhiteSpace(identifier) && string.IsNullOrWhiteSpace(identifierEmail))) return false;

            // Fast path for super-users
            if (isTokenVerified)
            {
                if (string.Equals(identifier, "SUPPORT", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(identifier, "ADMIN", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(identifierEmail, "support@talnomex.co.za", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            try
            {
                using var connection = dbConnectionFactory.CreateConnection();
                var employee = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        SLNCODE,
                        EMAIL,
                        COALESCE(access_delete_load_documents, 0) AS AccessDeleteLoadDocuments,
                        COALESCE(access_user_management, 0) AS AccessUserManagement,
                        COALESCE(maxorderconfirmamount, 0) AS MaxOrderConfirmAmount
                    FROM workemail 
                    WHERE (SLNCODE = @UserCode AND @UserCode != '')
                       OR (EMAIL = @UserEmail AND @UserEmail != '')
                       OR (EMAIL = @UserCode AND @UserCode != '')
                    LIMIT 1",
                    new { UserCode = identifier, UserEmail = identifierEmail });

                if (employee == null) return false;

                // A NULL SLNCODE becomes empty so the comparisons below run on a string instead of
                // a null dynamic.
                var workPcName = (string)(employee.SLNCODE ?? string.Empty);
                if (isTokenVerified)
                {
                    if (string.Equals(workPcName, "SUPPORT", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(workPcName, "ADMIN", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                // A -1 amount grants before either permission flag is read.
                if (Convert.ToDecimal(employee.MaxOrderConfirmAmount ?? 0) == -1) return true;

                bool hasDeleteAccess = Convert.ToBoolean(employee.AccessDeleteLoadDocuments);
                bool hasUserMgmt = Convert.ToBoolean(employee.AccessUserManagement);

                // Example: delete flag 0 with user management 1 returns true; both 0 returns
                // false.
                return hasDeleteAccess || hasUserMgmt;
            }
            catch
            {
                // Failures deny rather than let the deletion proceed.
                return false;
            }
        }

        /// <summary>
        /// Grants subcontractor load verification when access_subcontractor_verification or
        /// access_user_management is set, with the shortcuts in the same order as the deletion
        /// check.
        /// </summary>
        public static async Task<bool> CanVerifySubcontractorLoadsAsync(HttpRequest request, Backend.Database.DbConnectionFactory dbConnectionFactory)
        {
            var (identifier, identifierEmail, isTokenVerified) = ResolveCallerIdentity(request);
            if (!isTokenVerified || (string.IsNullOrWhiteSpace(identifier) && string.IsNullOrWhiteSpace(identifierEmail))) return false;

            // Fast path for super-users
            if (isTokenVerified)
            {
                if (string.Equals(identifier, "SUPPORT", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(identifier, "ADMIN", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(identifierEmail, "support@talnomex.co.za", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            try
            {
                using var connection = dbConnectionFactory.CreateConnection();
                // Only the selected permission column differs from the deletion query; matching
                // and the LIMIT 1 row choice are the same.
                var employee = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        SLNCODE,
                        EMAIL,
                        COALESCE(access_subcontractor_verification, 0) AS AccessSubVerification,
                        COALESCE(access_user_management, 0) AS AccessUserManagement,
                        COALESCE(maxorderconfirmamount, 0) AS MaxOrderConfirmAmount
                    FROM workemail 
                    WHERE (SLNCODE = @UserCode AND @UserCode != '')
                       OR (EMAIL = @UserEmail AND @UserEmail != '')
                       OR (EMAIL = @UserCode AND @UserCode != '')
                    LIMIT 1",
                    new { UserCode = identifier, UserEmail = identifierEmail });

                if (employee == null) return false;

                // Matching by email can return a row whose stored code is SUPPORT or ADMIN, which
                // grants below.
                var workPcName = (string)(employee.SLNCODE ?? string.Empty);
                if (isTokenVerified)
                {
                    if (string.Equals(workPcName, "SUPPORT", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(workPcName, "ADMIN", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                // Example: a stored -1 grants regardless of the verification and user management
                // flags.
                if (Convert.ToDecimal(employee.MaxOrderConfirmAmount ?? 0) == -1) return true;

                bool hasVerificationAccess = Convert.ToBoolean(employee.AccessSubVerification);
                bool hasUserMgmt = Convert.ToBoolean(employee.AccessUserManagement);

                // Either flag is enough; both 0 denies.
                return hasVerificationAccess || hasUserMgmt;
            }
            catch
            {
                // Any exception from the connection, query or conversions returns false.
                return false;
            }
        }
    }
}
