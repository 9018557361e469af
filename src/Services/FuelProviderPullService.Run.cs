using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// What the provider pulls share: the services they post through, and the choice of pull by
/// process key or provider name.
/// </summary>
public partial class FuelProviderPullService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly IDieselInvoicingService _dieselInvoicingService;
    private readonly IDocumentSequenceService _documentSequenceService;
    private readonly IProcessRunLogService _processRunLogService;
    private readonly ILogger<FuelProviderPullService> _logger;
    private readonly IApiErrorLogger? _apiErrorLogger;

    public FuelProviderPullService(
        DbConnectionFactory dbConnectionFactory,
        HttpClient httpClient,
        IConfiguration configuration,
        IDieselInvoicingService dieselInvoicingService,
        IDocumentSequenceService documentSequenceService,
        IProcessRunLogService processRunLogService,
        ILogger<FuelProviderPullService> logger,
        IApiErrorLogger? apiErrorLogger = null)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _httpClient = httpClient;
        _configuration = configuration;
        _dieselInvoicingService = dieselInvoicingService;
        _documentSequenceService = documentSequenceService;
        _processRunLogService = processRunLogService;
        _logger = logger;
        _apiErrorLogger = apiErrorLogger;
    }

    /// <summary>
    /// The provider's own address, held by the setting ExternalApis:&lt;service&gt;.
    /// </summary>
    private string ExternalApiUrl(string service, string defaultUrl) => _configuration[$"ExternalApis:{service}"] ?? defaultUrl;

    /// <summary>
    /// "FMS_INVOICE_PULL" and "FMS" (any case) both run the FMS pull, and so on for each provider;
    /// anything else comes back as an error without a run.
    /// </summary>
    public Task<FuelProviderPullResultDto> PullByProcessKeyAsync(
        string processKeyOrProvider,
        string triggerType = "MANUAL",
        string triggeredBy = "MANUAL",
        CancellationToken cancellationToken = default)
    {
        var key = (processKeyOrProvider ?? string.Empty).Trim().ToUpperInvariant();
        if (key.EndsWith("_INVOICE_PULL")) key = key.Substring(0, key.Length - "_INVOICE_PULL".Length);

        return key switch
        {
            "FMS" => PullFmsAsync(triggerType, triggeredBy, cancellationToken),
            "MELNEZO" => PullMelnezoAsync(triggerType, triggeredBy, cancellationToken),
            "TFFL" => PullTfflAsync(triggerType, triggeredBy, cancellationToken),
            "BBSOFT" => PullBbsoftAsync(triggerType, triggeredBy, cancellationToken),
            "RPS" => PullRpsAsync(triggerType, triggeredBy, cancellationToken),
            "DEPOTFLOW" => PullDepotFlowAsync(triggerType, triggeredBy, cancellationToken),
            "TUNGSTEN" => PullTungstenAsync(triggerType, triggeredBy, cancellationToken),
            _ => Task.FromResult(new FuelProviderPullResultDto
            {
                Success = false,
                Status = "ERROR",
                ErrorCount = 1,
                Errors = { $"Unknown fuel provider or process key '{processKeyOrProvider}'." },
                Message = $"Unknown fuel provider or process key '{processKeyOrProvider}'."
            })
        };
    }
}
