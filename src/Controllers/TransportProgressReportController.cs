/*
 * Serves the lookup lists for the transport progress report. One GET reads clients, sub-clients,
 * commodities, loading places, trucks and controllers, then returns them as one JSON object. Each
 * query drops rows whose name or key is null or empty, and sorts by the displayed field.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/transport/reports/progress")]
public partial class TransportProgressReportController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;

    public TransportProgressReportController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        // All six queries share this connection and are awaited in turn, and it is disposed when
        // the action returns.
        using var connection = _dbConnectionFactory.CreateConnection();

        var clients = await connection.QueryAsync<dynamic>("SELECT DEB_CODE as Code, DEB_NAME as Name FROM clients WHERE COALESCE(DEB_NAME, '') != '' ORDER BY DEB_NAME");
        var subs = await connection.QueryAsync<dynamic>("SELECT CRNUMBER as Code, CRNAME as Name FROM subgeneralinfo WHERE COALESCE(CRNAME, '') != '' ORDER BY CRNAME");
        var comms = await connection.QueryAsync<dynamic>("SELECT NO as Code, NAME as Name FROM commodities WHERE COALESCE(NAME, '') != '' ORDER BY NAME");
        var loadPlaces = await connection.QueryAsync<dynamic>("SELECT LOADINGNO as Code, NAME as Name FROM loadinginfo WHERE COALESCE(NAME, '') != '' ORDER BY NAME");
        // DISTINCT applies to the registration and fleet number pair, so a registration under two
        // fleet numbers yields two entries.
        var trucks = await connection.QueryAsync<dynamic>("SELECT DISTINCT REGISTRATIONO as RegNo, FLEETNO as FleetNo FROM truckinfo WHERE COALESCE(REGISTRATIONO, '') != '' ORDER BY FLEETNO, REGISTRATIONO");
        // A null CANCEL counts as not cancelled, so only loads marked 'Y' are left out.
        var controllers = await connection.QueryAsync<string>("SELECT DISTINCT CONTROLLER FROM loadcons WHERE COALESCE(CONTROLLER, '') != '' AND COALESCE(CANCEL, 'N') != 'Y' ORDER BY CONTROLLER");

        return Ok(new
        {
            clients = clients.Select(c => new { code = (string)c.Code, name = (string)c.Name }),
            subClients = subs.Select(s => new { code = (string)s.Code, name = (string)s.Name }),
            commodities = comms.Select(c => new { code = Convert.ToInt32(c.Code), name = (string)c.Name }),
            loadingPlaces = loadPlaces.Select(p => new { code = Convert.ToInt32(p.Code), name = (string)p.Name }),
            trucks = trucks.Select(t => new { regNo = (string)t.RegNo, fleetNo = (string)t.FleetNo }),
            controllers = controllers.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim())
        });
    }
}
