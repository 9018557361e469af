/*
 * Builds the washbay invoicing service by storing its database, logging, HTTP, document-sequence,
 * validation and run-log dependencies in read-only fields, and sets QuestPDF to its Community
 * license.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Invoicing;
using Talnomex.Dashboard.Backend.Validators;
using MySqlConnector;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services;

public partial class WashbayInvoicingService : IWashbayInvoicingService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<WashbayInvoicingService> _logger;
    private readonly HttpClient _httpClient;
    private readonly IDocumentSequenceService _documentSequenceService;
    private readonly ISupplierInvoiceValidator _supplierInvoiceValidator;
    private readonly IProcessRunLogService _processRunLogService;

    /// <summary>
    /// The last three dependencies default to null, so their fields stay null whenever a caller
    /// omits them, and any code reading them must allow for that.
    /// </summary>
    public WashbayInvoicingService(
        DbConnectionFactory dbConnectionFactory,
        ILogger<WashbayInvoicingService> logger,
        HttpClient httpClient,
        IDocumentSequenceService documentSequenceService = null,
        ISupplierInvoiceValidator supplierInvoiceValidator = null,
        IProcessRunLogService processRunLogService = null)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
        _httpClient = httpClient;
        _documentSequenceService = documentSequenceService;
        _supplierInvoiceValidator = supplierInvoiceValidator;
        _processRunLogService = processRunLogService;
        // QuestPDF.Settings.License is a static, process-wide setting, so every construction
        // reassigns the same value for all QuestPDF documents in the process.
        QuestPDF.Settings.License = LicenseType.Community;
    }
}
