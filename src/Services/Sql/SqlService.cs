using System.Data;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Services.Sql;

/// <summary>
/// The SQL Server connection behind the contract plan/fact views (Transport.dbo
/// AGRTABLE_KontrActExpCalc_ViewList, RFM_VIEW_KontrActExpCalc_ViewList) that
/// ContractPriceAdjustmentsController reads. The connection string is the setting
/// ConnectionStrings:TransportSqlServer, handed in at start.
/// </summary>
public sealed class SqlService
{
    public static SqlService Instance { get; } = new();

    public static string? ConnectionString { get; set; }

    public IDbConnection CreateConnection() => new SqlConnection(ConnectionString);
}
