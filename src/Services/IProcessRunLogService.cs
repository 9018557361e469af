/*
 * Declares a process run log: ensure its table exists on a given connection, record runs, and read
 * a summary and a filtered history.
 */
using System.Data;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Middleware;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IProcessRunLogService
    {
        Task EnsureTableExistsAsync(IDbConnection connection);
        /// <summary>
        /// The existing connection is optional, so a caller can record on its own connection.
        /// </summary>
        Task RecordRunAsync(ProcessRunLogWriteRequest request, IDbConnection? existingConnection = null);
        Task<ProcessRunSummaryResponseDto> GetSummaryAsync();
        Task<ProcessRunHistoryResponseDto> GetHistoryAsync(ProcessRunHistoryQuery query);
    }

}
