/*
 * Exposes the HTTP endpoints under api/auth for login, password change, admin password reset and
 * the role-screen list. Each endpoint checks the request body, passes the values to IAuthService
 * or IRoleAccessService, and turns the result into an HTTP response. Login and the role list
 * accept anonymous calls, while both password endpoints require an authenticated caller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    private readonly IAuthService _authService;
    /// <summary>
    /// This is nullable and defaults to null in the constructor, so the controller can be built
    /// without a role access service; in that case the roles endpoint answers with an empty list
    /// rather than failing.
    /// </summary>
    private readonly IRoleAccessService? _roleAccessService;

    public AuthController(IAuthService authService, IRoleAccessService? roleAccessService = null)
    {
        _authService = authService;
        _roleAccessService = roleAccessService;
    }

    [HttpPost("login")]
    [AllowAnonymous]
    public IActionResult Login([FromBody] LoginRequest request)
    {
        // A missing body or a blank username or password gives 401 here, not the 400 that the
        // password endpoints use for missing fields.
        if (request == null || string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
            return Unauthorized(new { message = "User login and password required" });

        var user = _authService.Authenticate(request.Username, request.Password);
        if (user == null)
            return Unauthorized(new { message = "Invalid user-id/password" });

        // Whatever object Authenticate returns is serialized unchanged as the response body.
        return Ok(user);
    }

    [HttpPost("users/password")]
    [Authorize]
    public IActionResult ChangePassword([FromBody] ChangePasswordRequest request)
    {
        if (request == null)
            return BadRequest(new { message = "Request body is required" });

        if (string.IsNullOrWhiteSpace(request.Username))
            return BadRequest(new { message = "Username is required" });

        if (string.IsNullOrWhiteSpace(request.CurrentPassword))
            return BadRequest(new { message = "Current password is required" });

        if (string.IsNullOrWhiteSpace(request.NewPassword))
            return BadRequest(new { message = "New password is required" });

        // The service reports failure through the tuple rather than by throwing. A null error
        // falls back to a generic failure message.
        var (success, error) = _authService.ChangePassword(request.Username, request.CurrentPassword, request.NewPassword);
        if (!success)
            return BadRequest(new { message = error ?? ResultMessages.PasswordChangeFailed });

        return Ok(new { message = ResultMessages.PasswordChangeSuccess });
    }

    [HttpPost("users/reset-password")]
    [Authorize]
    public IActionResult ResetPassword([FromBody] ResetPasswordRequest request)
    {
        if (request == null)
            return BadRequest(new { message = "Request body is required" });

        // The controller does no blank-field checks here, so it is up to the service to reject
        // empty admin credentials or an empty target username.
        var (success, error) = _authService.ResetPasswordByAdmin(request.AdminUsername, request.AdminPassword, request.TargetUsername);
        if (!success)
            return BadRequest(new { message = error ?? ResultMessages.PasswordResetFailed });

        return Ok(new { message = ResultMessages.PasswordResetSuccess });
    }

    /// <summary>Get role_access list (for Secure Login module screen). Module comes from JWT (X-Application-No/X-Entity-Id). No authentication required.</summary>
    [HttpGet("roles")]
    [AllowAnonymous]
    public IActionResult GetRoleScreens()
    {
        // Both branches return 200, so callers cannot tell a missing service from a module that
        // has no role screens.
        if (_roleAccessService == null) return Ok(Array.Empty<object>());
        var list = _roleAccessService.GetRoleScreensForModule();
        return Ok(list);
    }
}

public class LoginRequest
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

public class ChangePasswordRequest
{
    public string Username { get; set; } = "";
    public string CurrentPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
}

public class ResetPasswordRequest
{
    public string AdminUsername { get; set; } = "";
    public string AdminPassword { get; set; } = "";
    public string TargetUsername { get; set; } = "";
}
