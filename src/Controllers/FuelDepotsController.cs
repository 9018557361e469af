/*
 * Stores the injected services for a partial API controller routed at api/FuelDepots. Its last
 * three dependencies are optional and may be null, so code using them must check first.
 */
using System.Text.Json;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Middleware;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public partial class FuelDepotsController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;
    private readonly ITfnService _tfnService;
    /// <summary>
    /// This field and the two below stay null when the matching constructor argument is left out.
    /// </summary>
    private readonly ITalnoMexFmsService? _talnoMexFmsService;
    private readonly IFuelU2Service? _fuelU2Service;
    private readonly IHttpClientFactory? _httpClientFactory;

    /// <summary>
    /// The first three parameters are required. The rest default to null, so the controller can
    /// still be built without those services.
    /// </summary>
    public FuelDepotsController(
        DbConnectionFactory dbConnectionFactory,
        IAuditService auditService,
        ITfnService tfnService,
        ITalnoMexFmsService? talnoMexFmsService = null,
        IFuelU2Service? fuelU2Service = null,
        IHttpClientFactory? httpClientFactory = null)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
        _tfnService = tfnService;
        _talnoMexFmsService = talnoMexFmsService;
        _fuelU2Service = fuelU2Service;
        _httpClientFactory = httpClientFactory;
    }
}
