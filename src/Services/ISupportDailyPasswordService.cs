namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Daily support password for support-only client access.
/// </summary>
public interface ISupportDailyPasswordService
{
    /// <summary>
    /// Validate the candidate password against the current day's password.
    /// </summary>
    Task<bool> VerifyDailyPasswordAsync(string candidatePassword);
}
