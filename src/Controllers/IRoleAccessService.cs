namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>The role_access screens of the calling module (RoleAccessService).</summary>
public interface IRoleAccessService
{
    IEnumerable<object> GetRoleScreensForModule();
}
