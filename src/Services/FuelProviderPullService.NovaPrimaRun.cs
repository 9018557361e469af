/*
 * Pulls sales orders from the NOVA_PRIMA fuel provider's HTTP API and stores each order twice:
 * once as raw JSON and once as a row of extracted fields, with each run recorded in a pull log.
 * RunPullAsync drives the run. It writes a start log entry, walks the active provider rows,
 * fetches a bearer token, calls the orders endpoint, saves each array element and stamps the
 * provider's last sync. It then closes the log entry as success or failure, passing the same start
 * time it used to open it. RunSingleProviderSyncAsync is the manual entry point: it maps a
 * provider code to a run, hands NOVA_PRIMA to RunPullAsync and copies that run's counts and status
 * into its own result.
 */
using Dapper;
using FuelProviderPullSrc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Repositories.RepositoriesInterface;
using Talnomex.Dashboard.Backend.Services.ServiceInterface;
using Talnomex.Dashboard.Backend.ViewModel;
using System.Net;
using System.Text.Json;
using static Dapper.SqlMapper;
using Microsoft.Extensions.Caching.Memory;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class FuelProviderPullService : IFuelProviderPullService
    {
        /// <summary>
        /// Runs one pull over every active provider coded NOVA_PRIMA. Errors are caught and logged,
        /// never rethrown, so callers always get a result; RunStatus, Messages and FinishedAt are
        /// set here, and ErrorSummary only on failure.
        /// </summary>
        public async Task<FuelProviderPullResultDto> RunPullAsync(
            string? triggerType,
            string? triggeredBy,
            CancellationToken cancellationToken)
        {
            // One timestamp serves the whole run: the log start, every raw and parsed insert, the
            // last-sync stamp and the closing log update all receive this same value.
            var startedAt = DateTime.UtcNow;

            var result = new FuelProviderPullResultDto
            {
                StartedAt = startedAt
            };

            var messages = new List<string>();

            try
            {
                // The using ends with the try block, so the catch block cannot reach this
                // connection and opens its own.
                using var conn = dbConfig.GetConnection();

                _logger.LogInformation("[NovaPrima] [1] Start database transaction");
                conn.Open();

                // The success and failure updates later pass this same startedAt, so this entry
                // must be written before any provider work.
                await _repositoryRepository.InsertFuelProviderPullLogStartAsync(
                    conn, triggerType, triggeredBy, startedAt);

                var fuelProviders = await _repositoryRepository.GetActiveFuelProvidersAsync(conn);

                foreach (var provider in fuelProviders)
                {
                    // A null code becomes empty and is skipped. Surrounding spaces and case are
                    // ignored, so " nova_prima " still matches.
                    var providerCode = provider.ProviderCode?.Trim() ?? string.Empty;

                    if (!string.Equals(providerCode, "NOVA_PRIMA", StringComparison.OrdinalIgnoreCase))
                        continue;

                    int fuelProviderId = provider.FuelProviderId;
                    // When GetString yields null, the name falls back to the code and the endpoint
                    // to the default SalesOrders path.
                    var providerName = GetString(provider.ProviderName) ?? providerCode;
                    string pullEndpointPath = GetString(provider.PullEndpointPath) ?? "/api/v6/SalesOrders";
                    bool isActive = provider.IsActive;
                    string extraConfigJson = GetString(provider.ExtraConfigJson) ?? "{}";

                    // Rows whose IsActive is false are skipped here even though they come from the
                    // active-provider query.
                    if (!isActive)
                        continue;

                    // The API settings come from the config type's own constructor, not from this
                    // row, and a token is fetched again for each matching row.
                    var config = new NovaPrimaApiConfig();

                    _logger.LogInformation("[NovaPrima] [2] Get access token");

                    var accessToken = await _repositoryRepository.GetAccessTokenFromNovaPrimaServerAsync(config);

                    _logger.LogInformation($"[NovaPrima] [3] Got access token | token_exists={(string.IsNullOrWhiteSpace(accessToken) ? 0 : 1)}");

                    // Throwing here ends the whole run. Any remaining providers are skipped,
                    // orders already inserted for earlier rows stay in place, and the catch block
                    // marks the log entry failed.
                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        throw new Exception("[NovaPrima] Failed to obtain access token.");
                    }

                    _logger.LogInformation("[NovaPrima] [4] Call SalesOrders API");

                    // This is plain concatenation, so the path needs a leading slash unless
                    // BaseUrl already ends with one.
                    var requestUrl = $"{config.BaseUrl}{pullEndpointPath}";

                    using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                    // TryAddWithoutValidation skips the header's format check and adds the token
                    // text as given.
                    request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");

                    _logger.LogInformation("[NovaPrima] Api Configurations {@NovaPrimaApiConfigInfo}", new
                    {
                        config.BaseUrl,
                        config.TokenUrl,
                        config.AuthUrl,
                        config.Scope
                    });

                    _logger.LogInformation("[NovaPrima] Request Info {@NovaPrimaApiRequestInfo}", new
                    {
                        method = request.Method.ToString(),
                        url = request.RequestUri?.ToString(),
                    });

                    // The cancellation token reaches only the send and the body read; none of the
                    // repository calls receive it.
                    using var response = await _httpClient.SendAsync(request, cancellationToken);

                    // The body is read before the status check so the log entry and the failure
                    // message can both include it.
                    var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
                    
                    _logger.LogInformation("[NovaPrima] [5] Получив ответ от NovaPrima {@NovaPrimaApiResponseInfo}", new
                    {
                        statusCode = (int)response.StatusCode,
                        reasonPhrase = response.ReasonPhrase,
                        content_type = response.Content.Headers.ContentType?.ToString(),
                        raw_response = responseText
                    });

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(
                            $"[NovaPrima] API request failed. HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Body: {responseText}");
                    }

                    _logger.LogInformation("[NovaPrima] [6] Foreign Id");

                    // Text that is not valid JSON makes Parse throw, and the run is reported as
                    // failed like any other error.
                    using var doc = JsonDocument.Parse(responseText);

                    var root = doc.RootElement;

                    // A JSON object or any other non-array root fails the run instead of yielding
                    // zero orders.
                    if (root.ValueKind != JsonValueKind.Array)
                    {
                        throw new Exception("[NovaPrima] Expected JSON array response from SalesOrders API.");
                    }

                    foreach (var item in root.EnumerateArray())
                    {
                        // When GetJsonString gives null for the id, it becomes empty so the check
                        // below skips the item.
                        string externalOrderId =
                            GetJsonString(item, "id")
                            ?? string.Empty;

                        // Skipped items are neither stored nor counted in ProcessedCount.
                        if (string.IsNullOrWhiteSpace(externalOrderId))
                        {
                            continue;
                        }

                        // The raw text is stored before the parsed fields. If the field insert
                        // then throws, the raw row for this item remains.
                        await _repositoryRepository.InsertFuelOrderRawJsonAsync(
                            conn,
                            fuelProviderId,
                            externalOrderId,
                            item.GetRawText(),
                            startedAt);

                        // Every field is passed on as the string GetJsonString returns; no date or
                        // quantity parsing happens here.
                        var type = GetJsonString(item, "type");
                        var vesselCode = GetJsonString(item, "vesselCode");
                        var vesselName = GetJsonString(item, "vesselName");
                        var agentName = GetJsonString(item, "agentName");
                        var year = GetJsonString(item, "year");
                        var orderNumber = GetJsonString(item, "orderNumber");
                        var orderStatus = GetJsonString(item, "orderStatus");
                        var portName = GetJsonString(item, "portName");
                        var berthingDate = GetJsonString(item, "berthingDate");
                        var etbTime = GetJsonString(item, "etbTime");
                        var atbTime = GetJsonString(item, "atbTime");
                        var deliveryDate = GetJsonString(item, "deliveryDate");
                        var quantityUom = GetJsonString(item, "quantityUom");
                        var quantity = GetJsonString(item, "quantity");
                        var remarks = GetJsonString(item, "remarks");
                        var createdAt = GetJsonString(item, "createdAt");
                        var createdBy = GetJsonString(item, "createdBy");
                        var updatedAt = GetJsonString(item, "updatedAt");
                        var updatedBy = GetJsonString(item, "updatedBy");
                        var products = GetProductsAsJson(item);

                        await _repositoryRepository.InsertFuelOrderAsync(
                            conn,
                            fuelProviderId,
                            externalOrderId,
                            type,
                            vesselCode,
                            vesselName,
                            agentName,
                            year,
                            orderNumber,
                            orderStatus,
                            portName,
                            berthingDate,
                            etbTime,
                            atbTime,
                            deliveryDate,
                            quantityUom,
                            quantity,
                            remarks,
                            createdAt,
                            createdBy,
                            updatedAt,
                            updatedBy,
                            products,
                            startedAt);

                        // The count runs across all matching provider rows. For example, two rows
                        // whose responses hold 3 and 2 items with ids give 5.
                        result.ProcessedCount++;
                    }

                    _logger.LogInformation("[NovaPrima] [7] Mark persisted item as acknowledged");

                    // This call is reached only after the whole array is handled, so a failure
                    // partway through does not stamp this provider's last sync.
                    await _repositoryRepository.MarkProviderLastSyncAsync(conn, fuelProviderId, startedAt);
                }

                // The two trailing counts are always passed as zero; only ProcessedCount varies.
                await _repositoryRepository.UpdateFuelProviderPullLogSuccessAsync(
                    conn,
                    startedAt,
                    result.ProcessedCount,
                    0,
                    0);

                result.Messages.Add("[NovaPrima] Pull completed successfully.");
                result.RunStatus = "SUCCESS";
                result.FinishedAt = DateTime.UtcNow;

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    exception: ex,
                    message: "[NovaPrima] Error | {@NovaPrimaError}",
                    new
                    {
                        ErrorDescription = ex.Message,
                        ErrorDetails = ex.ToString()
                    });

                // A separate connection is opened because the one from the try block has already
                // been disposed.
                using var conn = dbConfig.GetConnection();

                conn.Open();

                await _repositoryRepository.UpdateFuelProviderPullLogFailedAsync(
                    conn,
                    startedAt,
                    ex.Message);

                // ProcessedCount keeps whatever was counted before the error, so a failed result
                // can still report stored items.
                result.Messages.Add($"[NovaPrima] {ex.Message}");
                result.RunStatus = "FAILED";
                result.ErrorSummary = ex.Message;
                result.FinishedAt = DateTime.UtcNow;

                return result;
            }
        }

        public async Task<FuelProviderSingleSyncResultDto> RunSingleProviderSyncAsync(string providerCode)
        {
            // A null code becomes empty, matches no branch, and ends as FAILED.
            var normalizedCode = (providerCode ?? string.Empty).Trim();

            var result = new FuelProviderSingleSyncResultDto
            {
                ProviderCode = normalizedCode,
                StartedAt = DateTime.UtcNow
            };

            try
            {
                if (string.Equals(normalizedCode, "NOVA_PRIMA", StringComparison.OrdinalIgnoreCase))
                {
                    // The pull runs over every active NOVA_PRIMA row, not just one.
                    // CancellationToken.None means a manual run cannot be cancelled.
                    var providerResult = await RunPullAsync(
                        triggerType: "MANUAL",
                        triggeredBy: "MOBILE",
                        cancellationToken: CancellationToken.None);

                    result.ProviderName = "Nova Prima";
                    result.ProcessedCount = providerResult.ProcessedCount;
                    result.AcknowledgedCount = providerResult.AcknowledgedCount;
                    result.InsertedCount = providerResult.InsertedCount;
                    result.RemovedCount = providerResult.RemovedCount;
                    // Any status other than SUCCESS, including null, maps to FAILED. The pull
                    // sets RunStatus to SUCCESS or FAILED before returning.
                    result.RunStatus = string.Equals(providerResult.RunStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase) ? "SUCCESS" : "FAILED";
                    result.ErrorSummary = providerResult.ErrorSummary;
                    result.FinishedAt = providerResult.FinishedAt;
                    // LastSyncDate is set to now whether the pull succeeded or failed.
                    result.LastSyncDate = DateTime.UtcNow;

                    return result;
                }

                // Both test codes report SUCCESS without any pull or database work and leave the
                // counts untouched.
                if (string.Equals(normalizedCode, "TEST_PROVIDER_A", StringComparison.OrdinalIgnoreCase))
                {
                    result.ProviderName = "Test Provider A";
                    result.FinishedAt = DateTime.UtcNow;
                    result.LastSyncDate = DateTime.UtcNow;
                    result.RunStatus = "SUCCESS";
                    return result;
                }

                if (string.Equals(normalizedCode, "TEST_PROVIDER_B", StringComparison.OrdinalIgnoreCase))
                {
                    result.ProviderName = "Test Provider B";
                    result.FinishedAt = DateTime.UtcNow;
                    result.LastSyncDate = DateTime.UtcNow;
                    result.RunStatus = "SUCCESS";
                    return result;
                }

                // Any code that matches no branch above ends here as FAILED.
                result.RunStatus = "FAILED";
                result.ErrorSummary = "Provider code not found or not mapped.";
                result.FinishedAt = DateTime.UtcNow;

                return result;
            }
            catch (Exception ex)
            {
                // The error is logged with the trimmed code and turned into a FAILED result rather
                // than rethrown.
                _logger.LogError(ex, "Manual provider sync failed. ProviderCode: {ProviderCode}", normalizedCode);

                result.RunStatus = "FAILED";
                result.ErrorSummary = ex.Message;
                result.FinishedAt = DateTime.UtcNow;

                return result;
            }
        }
    }
}
