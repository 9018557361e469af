using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Extensions;

/// <summary>
/// Connections built straight from the configuration, outside the per-request company choice of
/// DbConnectionFactory.
/// </summary>
public static class DatabaseExtensions
{
    /// <summary>
    /// The connection the supplier ledger export reads the creditor (AP) movements from: the
    /// company database of ConnectionStrings:DefaultConnection.
    /// </summary>
    public static MySqlConnection CreateSageConnection(IConfiguration configuration)
    {
        return new MySqlConnection(configuration.GetConnectionString("DefaultConnection"));
    }
}
