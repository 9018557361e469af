/*
 * Serves a GET endpoint that reads the newest dieseltrans rows, each with its depot name and
 * TFN-related fields, and returns them in a 200 OK response.
 */
using System.Security.Cryptography;
using System.Xml.Serialization;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TfnController : ControllerBase
{
    #region Orders with TFN Data

    /// <summary>
    /// Get recent dieseltrans with TFN-relevant fields
    /// </summary>
    [HttpGet("recent-orders")]
    public async Task<IActionResult> GetRecentOrders([FromQuery] int limit = 25)
    {
        // The using declaration disposes the connection when the method returns, after the query
        // has finished.
        using var connection = _dbConnectionFactory.CreateConnection();

        // The LEFT JOIN keeps orders whose depot code has no diesel_depots row, and COALESCE turns
        // nulls into '', 0 or 'N'. Rows are ordered by ODERNO, highest first.
        const string sql = @"
                SELECT 
                    t.ODERNO AS OrderNo,
                    t.ORDERDATE AS OrderDate,
                    t.DEPOTCODE AS DepotCode,
                    COALESCE(d.DEPOTNAME, '') AS DepotName,
                    COALESCE(t.HORSEREGNO, '') AS VehicleReg,
                    COALESCE(t.FLEETNO, '') AS FleetNo,
                    COALESCE(t.ORDERLITER, 0) AS OrderLitres,
                    COALESCE(t.INVOICELITERS, 0) AS InvoiceLitres,
                    COALESCE(t.INVOICEAMOUNT, 0) AS InvoiceAmount,
                    COALESCE(t.tfnorderno, '') AS TfnOrderNo,
                    COALESCE(t.externalorderno, '') AS ExternalOrderNo,
                    COALESCE(t.tfnpushed, 'N') AS TfnPushed,
                    COALESCE(t.fuelonlinesystem, '') AS FuelOnlineSystem
                FROM dieseltrans t
                LEFT JOIN diesel_depots d ON t.DEPOTCODE = d.DEPOTCODE
                ORDER BY t.ODERNO DESC
                LIMIT @Limit";

        // The limit is clamped before binding to @Limit: 0 becomes 5, 500 becomes 100, and the
        // default 25 is kept.
        var results = await connection.QueryAsync<dynamic>(sql, new { Limit = Math.Clamp(limit, 5, 100) });
        return Ok(results);
    }

    #endregion
}
