/*
 * Declares one audit call that records an action on an entity, taking the HTTP context plus
 * optional before and after values and details. The two override parameters let a caller give the
 * user code and name directly.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Middleware;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IAuditService
    {
        Task LogAsync(
            string entityName,
            string entityId,
            string action,
            HttpContext httpContext,
            object? preChangeValues = null,
            object? postChangeValues = null,
            string? details = null,
            string? overrideUserCode = null,
            string? overrideUserName = null);
    }

}
