using Microsoft.AspNetCore.Authorization;

namespace Talnomex.Dashboard.Backend.Filters;

/// <summary>
/// Requires the named permission: the authorization policy of that name, which Program.cs
/// registers.
/// </summary>
public class AuthorizePermissionAttribute : AuthorizeAttribute
{
    public AuthorizePermissionAttribute(string permission) : base(permission)
    {
    }
}
