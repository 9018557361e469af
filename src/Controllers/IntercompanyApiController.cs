/*
 * Declares the intercompany API controller routed under api/intercompany/v1, which takes a
 * database connection factory, a load document storage service, a logger, and diesel and washbay
 * invoicing services through its constructor and keeps them in read-only fields.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System.Security.Claims;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/intercompany/v1")]
public partial class IntercompanyApiController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ILoadDocumentStorageService _loadDocumentStorage;
    private readonly ILogger<IntercompanyApiController> _logger;
    private readonly IDieselInvoicingService _dieselInvoicingService;
    /// <summary>
    /// This is the only optional dependency: it stays null when no washbay service is supplied, so
    /// any use of it must check for null first.
    /// </summary>
    private readonly IWashbayInvoicingService? _washbayInvoicingService;

    public IntercompanyApiController(
        DbConnectionFactory dbConnectionFactory,
        ILoadDocumentStorageService loadDocumentStorage,
        ILogger<IntercompanyApiController> logger,
        IDieselInvoicingService dieselInvoicingService,
        IWashbayInvoicingService? washbayInvoicingService = null)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _loadDocumentStorage = loadDocumentStorage;
        _logger = logger;
        _dieselInvoicingService = dieselInvoicingService;
        _washbayInvoicingService = washbayInvoicingService;
    }
}
