using System.Data;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Services.SqlServerHelpers;

/// <summary>
/// Runs stored procedures on the SQL Server of an environment. The connection string of an
/// environment is the setting "SqlServerEnvironments:{environment}" (Program.cs hands over the
/// configuration).
/// </summary>
public static class SqlServerHelpers
{
    public static IConfiguration? Configuration { get; set; }

    /// <summary>
    /// Returns the first result set as a DataTable; a failure (no connection string, server
    /// unreachable, procedure error) comes back as ok = false with its message, and is logged.
    /// </summary>
    public static async Task<(bool Ok, object? Data, string? Error)> TryExecSpAsync(
        string storedProcedure,
        Dictionary<string, object>? parameters = null,
        SqlLoggingContext? logContext = null,
        string environment = "DEFAULT")
    {
        try
        {
            var connectionString = Configuration?[$"SqlServerEnvironments:{environment}"];
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException($"No SQL Server connection is configured for environment '{environment}'.");

            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();
            await using var command = new SqlCommand(storedProcedure, connection) { CommandType = CommandType.StoredProcedure };
            foreach (var p in parameters ?? new Dictionary<string, object>())
                command.Parameters.AddWithValue("@" + p.Key, p.Value ?? DBNull.Value);

            await using var reader = await command.ExecuteReaderAsync();
            var table = new DataTable();
            table.Load(reader);
            return (true, table, null);
        }
        catch (Exception ex)
        {
            logContext?.SetError(ex.Message);
            return (false, null, ex.Message);
        }
    }
}
