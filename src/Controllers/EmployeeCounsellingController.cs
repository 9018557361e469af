/*
 * Holds the dependencies of an API controller routed at api/EmployeeCounselling, which ASP.NET
 * Core creates per request and fills through constructor injection.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Helpers;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public partial class EmployeeCounsellingController : ControllerBase
{
    /// <summary>
    /// Keeps the factory rather than an open connection, so connections are created only when
    /// needed.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;
    private readonly IDriverDocumentStorageService _driverDocStorage;

    /// <summary>
    /// Stores each argument as given, without null checks; the readonly fields cannot change
    /// afterwards.
    /// </summary>
    public EmployeeCounsellingController(
        DbConnectionFactory dbConnectionFactory,
        IAuditService auditService,
        IDriverDocumentStorageService driverDocStorage)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
        _driverDocStorage = driverDocStorage;
    }
}
