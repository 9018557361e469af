namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>Messages the sign-in endpoints answer with.</summary>
public static class ResultMessages
{
    public const string PasswordChangeSuccess = "Password changed successfully.";
    public const string PasswordChangeFailed = "Password change failed.";
    public const string PasswordResetSuccess = "Password reset successfully. The user's password is now their user code.";
    public const string PasswordResetFailed = "Password reset failed.";
}
