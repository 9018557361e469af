/*
 * Declares a logger that writes API errors into a table the caller names and reads them back from
 * a named table, newest limit not stated.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IApiErrorLogger
    {
        Task LogErrorAsync(string tableName, string endpoint, string httpMethod, int? statusCode, string errorCode, string errorMessage, string? requestPayload = null, string? responsePayload = null, string? userCode = null);
        /// <summary>
        /// The limit defaults to 100 rows when the caller gives none.
        /// </summary>
        Task<IEnumerable<ApiErrorLogDto>> GetApiErrorsAsync(string tableName, int limit = 100);
    }

}
