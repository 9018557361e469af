using Dapper;
using Talnomex.Dashboard.Backend.Controllers;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// The role_access rows of the calling module (X-Application-No, else X-Entity-Id, of the request);
/// every module's rows when the request names none.
/// </summary>
public class RoleAccessService : IRoleAccessService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public RoleAccessService(DbConnectionFactory dbConnectionFactory, IHttpContextAccessor httpContextAccessor)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _httpContextAccessor = httpContextAccessor;
    }

    public IEnumerable<object> GetRoleScreensForModule()
    {
        var headers = _httpContextAccessor.HttpContext?.Request.Headers;
        var module = headers?["X-Application-No"].ToString();
        if (string.IsNullOrWhiteSpace(module)) module = headers?["X-Entity-Id"].ToString();

        using var connection = _dbConnectionFactory.CreateConnection();
        return connection.Query(@"
            SELECT application_no AS applicationNo, role_code AS roleCode, screen_name AS screenName
            FROM role_access
            WHERE @Module = '' OR application_no = @Module
            ORDER BY application_no, role_code, screen_name", new { Module = module?.Trim() ?? "" }).ToList();
    }
}
