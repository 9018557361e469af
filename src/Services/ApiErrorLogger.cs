/*
 * Writes and reads rows in per-system API error tables through Dapper. Both methods accept a table
 * name only if it is in a fixed allow list, because the name is interpolated into the SQL text
 * while all other values are passed as parameters. Failures are logged and swallowed: a failed
 * write is simply lost and a failed read returns an empty list, so callers never get a database
 * exception from here.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public class ApiErrorLogger : IApiErrorLogger
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<ApiErrorLogger> _logger;

    /// <summary>
    /// Matching ignores case, but the caller's own spelling is what goes into the SQL.
    /// </summary>
    private static readonly HashSet<string> AllowedTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "bbsoft_api_errors",
        "depotflow_api_errors",
        "fuelu2_api_errors",
        "rps_api_errors",
        "tungsten_api_errors",
        "tfn_api_errors",
        "talnomexfms_api_errors",
        "ftp_documentstore_api_errors",
        "melnezo_api_errors",
        "fms_api_errors",
        "tffl_api_errors"
    };

    public ApiErrorLogger(DbConnectionFactory dbConnectionFactory, ILogger<ApiErrorLogger> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Null text values become empty strings, statuscode and the payloads stay null, usercode
    /// defaults to SYSTEM, and logdatetime comes from the database clock through NOW().
    /// </summary>
    public async Task LogErrorAsync(string tableName, string? endpoint, string? httpMethod, int? statusCode, string? errorCode, string? errorMessage, string? requestPayload = null, string? responsePayload = null, string? userCode = null)
    {
        if (!AllowedTables.Contains(tableName))
        {
            _logger.LogWarning("Attempted to log API error to invalid table name: {TableName}", tableName);
            return;
        }

        try
        {
            // A new connection for each call, disposed when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();
            var query = $@"
                    INSERT INTO `{tableName}` (
                        logdatetime, endpoint, httpmethod, statuscode, errorcode, errormessage, requestpayload, responsepayload, usercode
                    ) VALUES (
                        NOW(), @Endpoint, @HttpMethod, @StatusCode, @ErrorCode, @ErrorMessage, @RequestPayload, @ResponsePayload, @UserCode
                    )";

            await connection.ExecuteAsync(query, new 
            { 
                Endpoint = endpoint ?? "", 
                HttpMethod = httpMethod ?? "", 
                StatusCode = statusCode, 
                ErrorCode = errorCode ?? "", 
                ErrorMessage = errorMessage ?? "", 
                RequestPayload = requestPayload, 
                ResponsePayload = responsePayload, 
                UserCode = userCode ?? "SYSTEM" 
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to log API error to dedicated table {TableName}", tableName);
        }
    }

    public async Task<IEnumerable<ApiErrorLogDto>> GetApiErrorsAsync(string tableName, int limit = 100)
    {
        if (!AllowedTables.Contains(tableName))
        {
            // An unknown name returns an empty list, the same result as an empty table.
            return new List<ApiErrorLogDto>();
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The aliases match the DTO property names that Dapper maps onto; rows come highest
            // autono first, capped by the parameterized limit.
            var query = $@"
                    SELECT 
                        autono AS AutoNo,
                        logdatetime AS LogDateTime,
                        endpoint AS Endpoint,
                        httpmethod AS HttpMethod,
                        statuscode AS StatusCode,
                        errorcode AS ErrorCode,
                        errormessage AS ErrorMessage,
                        requestpayload AS RequestPayload,
                        responsepayload AS ResponsePayload,
                        usercode AS UserCode
                    FROM `{tableName}`
                    ORDER BY autono DESC
                    LIMIT @Limit";

            return await connection.QueryAsync<ApiErrorLogDto>(query, new { Limit = limit });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve API error logs from table {TableName}", tableName);
            return new List<ApiErrorLogDto>();
        }
    }
}
