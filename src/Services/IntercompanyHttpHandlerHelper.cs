using System.Data;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Reaches an intercompany partner's company database directly, when it lives on this server.
/// </summary>
public static class IntercompanyHttpHandlerHelper
{
    /// <summary>
    /// The handler for a client that calls partner APIs when no client factory is at hand.
    /// </summary>
    public static HttpMessageHandler CreateHandler() => new HttpClientHandler();

    /// <summary>
    /// Opens the partner's database: the configured target database, or else the database on this
    /// server that issued the partner's API key. Returns the open connection, the database name and
    /// the sub code under which the partner books this company (from the partner's token row for
    /// the key; "" when there is none). (null, null, "") when no database can be opened.
    /// </summary>
    public static async Task<(IDbConnection? Connection, string? DatabaseName, string RemoteSubCode)> ResolveVerifiedPeerDatabaseAsync(
        DbConnectionFactory dbConnectionFactory, string targetDb, string apiUrl, string apiKey, string connectionMode)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(targetDb))
        {
            candidates.Add(targetDb.Trim());
        }
        else if (!string.IsNullOrWhiteSpace(apiKey))
        {
            try
            {
                using var local = dbConnectionFactory.CreateConnection();
                candidates.AddRange(await local.QueryAsync<string>(@"
                    SELECT TABLE_SCHEMA FROM INFORMATION_SCHEMA.TABLES
                    WHERE LOWER(TABLE_NAME) = 'intercompany_tokens' AND TABLE_SCHEMA <> DATABASE();"));
            }
            catch { }
        }

        foreach (var db in candidates)
        {
            IDbConnection? conn = null;
            try
            {
                conn = dbConnectionFactory.CreateConnectionForDatabase(db);
                conn.Open();

                string? subCode = null;
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    try
                    {
                        subCode = await conn.QueryFirstOrDefaultAsync<string>(@"
                            SELECT COALESCE(NULLIF(TRIM(supplier_code), ''), NULLIF(TRIM(client_code), ''), '')
                            FROM intercompany_tokens
                            WHERE token_value = @Key AND COALESCE(is_active, 'Y') = 'Y'
                            LIMIT 1;", new { Key = apiKey.Trim() });
                    }
                    catch { }
                }

                // A database found only through the key must have issued that key.
                if (string.IsNullOrWhiteSpace(targetDb) && subCode == null)
                {
                    conn.Dispose();
                    continue;
                }

                return (conn, db, subCode ?? "");
            }
            catch
            {
                conn?.Dispose();
            }
        }

        return (null, null, "");
    }
}
