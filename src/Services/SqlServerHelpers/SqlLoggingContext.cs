using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services.SqlServerHelpers;

/// <summary>
/// Logs one stored procedure call of a request when disposed: the path, the call body, and the
/// row count or the error.
/// </summary>
public sealed class SqlLoggingContext : IDisposable
{
    private readonly HttpContext _httpContext;
    private readonly string _path;
    private readonly object _body;
    private int? _rows;
    private string? _error;

    public SqlLoggingContext(HttpContext httpContext, string path, object body)
    {
        _httpContext = httpContext;
        _path = path;
        _body = body;
    }

    public void SetResult(int rows) => _rows = rows;

    public void SetError(string error) => _error = error;

    public void Dispose()
    {
        var logger = _httpContext.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("SqlLogging");
        if (_error != null)
            logger?.LogWarning("SQL {Path} {Body} failed: {Error}", _path, JsonSerializer.Serialize(_body), _error);
        else
            logger?.LogInformation("SQL {Path} {Body} returned {Rows} rows", _path, JsonSerializer.Serialize(_body), _rows);
    }
}
