using System.Data;
using MySqlConnector;

namespace Talnomex.Fleetwise.Classes;

/// <summary>
/// The workshop database link of the maintenance invoicing pieces: runs their SQL text (MariaDB
/// dialect) on the connection string that Program.cs hands in from the settings
/// (ConnectionStrings:Fleetwise, else the default company connection).
/// </summary>
public static class Sql
{
    public static string ConnectionString { get; set; } = "";

    /// <summary>Runs the query and returns its rows as a table with the given name.</summary>
    public static DataTable executeTable(string sql, string tableName)
    {
        using var connection = new MySqlConnection(ConnectionString);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        using var reader = command.ExecuteReader();
        var table = new DataTable(tableName);
        table.Load(reader);
        return table;
    }

    /// <summary>Escapes a value for use inside a quoted SQL literal.</summary>
    public static string makeSafe(string value) => (value ?? "").Replace("\\", "\\\\").Replace("'", "''");

    /// <summary>Undoes makeSafe on text that was kept in its escaped form.</summary>
    public static string unmakeSafe(string value) => (value ?? "").Replace("''", "'").Replace("\\\\", "\\");
}
