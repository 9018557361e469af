namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>The role_access screens of the calling module; optional, nothing registers it.</summary>
public interface IRoleAccessService
{
    IEnumerable<object> GetRoleScreensForModule();
}
