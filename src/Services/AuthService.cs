using Dapper;
using Talnomex.Dashboard.Backend.Controllers;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Staff sign-in against workemail (user code or email, password_hash with the legacy PASSWORD
/// column as fallback), and the SUPPORT login with today's daily support password.
/// </summary>
public class AuthService : IAuthService
{
    private const string SupportCode = "SUPPORT";
    private const string SupportEmail = "support@talnomex.co.za";

    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ISessionTokenService _sessionTokenService;
    private readonly ISupportDailyPasswordService _supportDailyPasswordService;

    public AuthService(DbConnectionFactory dbConnectionFactory, ISessionTokenService sessionTokenService, ISupportDailyPasswordService supportDailyPasswordService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _sessionTokenService = sessionTokenService;
        _supportDailyPasswordService = supportDailyPasswordService;
    }

    public object? Authenticate(string username, string password)
    {
        var user = FindUser(username, password);
        if (user == null)
            return null;

        using var connection = _dbConnectionFactory.CreateConnection();
        return new
        {
            userCode = user.Value.Code,
            userName = user.Value.Name,
            email = user.Value.Email,
            companyDb = _dbConnectionFactory.DatabaseName,
            token = _sessionTokenService.CreateStaffToken(user.Value.Code, user.Value.Email, _dbConnectionFactory.DatabaseName,
                roles: connection.Query<string>("SELECT DISTINCT screen_name FROM role_access WHERE role_code = @Role", new { Role = "staff" }))
        };
    }

    public (bool Success, string? Error) ChangePassword(string username, string currentPassword, string newPassword)
    {
        var user = FindUser(username, currentPassword);
        if (user == null || user.Value.Code == SupportCode)
            return (false, "Invalid user-id or current password");

        SetPassword(user.Value.Code, newPassword);
        return (true, null);
    }

    public (bool Success, string? Error) ResetPasswordByAdmin(string adminUsername, string adminPassword, string targetUsername)
    {
        if (string.IsNullOrWhiteSpace(adminUsername) || string.IsNullOrWhiteSpace(adminPassword) || string.IsNullOrWhiteSpace(targetUsername))
            return (false, "Admin user, admin password and target user are required");

        var admin = FindUser(adminUsername, adminPassword);
        if (admin == null)
            return (false, "Invalid admin user-id/password");

        using var connection = _dbConnectionFactory.CreateConnection();
        // Same rule as UserPermissionHelper.IsSystemOrUserAdminAsync: SUPPORT/ADMIN, an order
        // confirm amount of -1, or the user management flag.
        if (admin.Value.Code != SupportCode && !string.Equals(admin.Value.Code, "ADMIN", StringComparison.OrdinalIgnoreCase))
        {
            var rights = connection.QueryFirstOrDefault<dynamic>(@"
                SELECT COALESCE(access_user_management, 0) AS AccessUserManagement,
                       COALESCE(maxorderconfirmamount, 0) AS MaxOrderConfirmAmount
                FROM workemail WHERE SLNCODE = @Code LIMIT 1", new { Code = admin.Value.Code });
            if (rights == null || (Convert.ToDecimal(rights.MaxOrderConfirmAmount) != -1 && !Convert.ToBoolean(rights.AccessUserManagement)))
                return (false, "You are not allowed to reset passwords");
        }

        var targetCode = connection.QueryFirstOrDefault<string>(@"
            SELECT TRIM(SLNCODE) FROM workemail
            WHERE UPPER(TRIM(SLNCODE)) = UPPER(@Login) OR UPPER(TRIM(EMAIL)) = UPPER(@Login)
            LIMIT 1", new { Login = targetUsername.Trim() });
        if (string.IsNullOrWhiteSpace(targetCode))
            return (false, "User not found");

        SetPassword(targetCode, targetCode);
        return (true, null);
    }

    private (string Code, string Name, string Email)? FindUser(string username, string password)
    {
        var login = (username ?? string.Empty).Trim();
        if (login.Length == 0 || string.IsNullOrEmpty(password))
            return null;

        if (string.Equals(login, SupportCode, StringComparison.OrdinalIgnoreCase) || string.Equals(login, SupportEmail, StringComparison.OrdinalIgnoreCase))
        {
            return _supportDailyPasswordService.VerifyDailyPasswordAsync(password).GetAwaiter().GetResult()
                ? (SupportCode, "Talnomex Support", SupportEmail)
                : null;
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        var candidates = connection.Query<dynamic>(@"
            SELECT TRIM(SLNCODE) AS Code, TRIM(COALESCE(SLNNAME, '')) AS Name, TRIM(COALESCE(EMAIL, '')) AS Email,
                   PASSWORD AS LegacyPassword, password_hash AS PasswordHash
            FROM workemail
            WHERE UPPER(TRIM(SLNCODE)) = UPPER(@Login) OR UPPER(TRIM(EMAIL)) = UPPER(@Login)
            ORDER BY UPPER(TRIM(SLNCODE)) = UPPER(@Login) DESC
            LIMIT 10", new { Login = login });

        foreach (var candidate in candidates)
        {
            if (!PasswordHasherService.VerifyUserPassword(password, (string?)candidate.PasswordHash, (string?)candidate.LegacyPassword, out bool needsHashSync))
                continue;

            string code = candidate.Code;
            if (needsHashSync)
            {
                connection.Execute("UPDATE workemail SET password_hash = @Hash WHERE SLNCODE = @Code",
                    new { Hash = PasswordHasherService.HashPassword(password), Code = code });
            }
            return (code, string.IsNullOrEmpty((string)candidate.Name) ? code : (string)candidate.Name, (string)candidate.Email);
        }
        return null;
    }

    /// <summary>The legacy plain-text column is cleared, so the old password stops working.</summary>
    private void SetPassword(string userCode, string newPassword)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var hash = PasswordHasherService.HashPassword(newPassword);
        connection.Execute("UPDATE workemail SET PASSWORD = '', password_hash = @Hash WHERE SLNCODE = @Code",
            new { Hash = hash, Code = userCode });
    }
}
