using MySqlConnector;

namespace Talnomex.Fleetwise.Classes;

/// <summary>Session facts of the workshop link.</summary>
public static class System
{
    /// <summary>The tenant of the session: the database the workshop link works on.</summary>
    public static string getSessionTenantID() => new MySqlConnectionStringBuilder(Sql.ConnectionString).Database;
}
