namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>Staff sign-in and passwords against the company's users (workemail).</summary>
public interface IAuthService
{
    /// <summary>The signed-in user with a session token, or null when the login or password is wrong.</summary>
    object? Authenticate(string username, string password);

    (bool Success, string? Error) ChangePassword(string username, string currentPassword, string newPassword);

    (bool Success, string? Error) ResetPasswordByAdmin(string adminUsername, string adminPassword, string targetUsername);
}
