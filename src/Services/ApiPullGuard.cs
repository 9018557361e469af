using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Checks whether all API pulling is disabled via System Parameters
/// (companyinfo.disable_all_api_pull).
/// Pull jobs can use this to short-circuit and avoid external API calls while the flag is set.
/// </summary>
public static class ApiPullGuard
{
    public const string DisabledMessage = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.";

    public static async Task<bool> IsAllApiPullDisabledAsync(IDbConnection conn, IDbTransaction? tran = null)
    {
        // Any failure, including a null connection, counts as "not disabled", so pulls continue
        // when the flag cannot be read.
        if (conn == null) return false;
        try
        {
            if (conn.State != ConnectionState.Open) conn.Open();

            // Only the first companyinfo row is read; a null column counts as 'N', and only a
            // value of Y in either case, ignoring surrounding spaces, disables pulls.
            var val = await conn.ExecuteScalarAsync<string?>("SELECT COALESCE(disable_all_api_pull, 'N') FROM companyinfo LIMIT 1;", null, tran);
            return string.Equals(val?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
