/*
 * Runs one pull of fuel-provider transaction records and returns counts for the run. It stops
 * early if the integration is disabled or inside the blackout window, builds a cursor filter from
 * a stored checkpoint, and then requests pages until the per-run cap is reached, a page comes back
 * empty, or an error occurs. Each page is saved, and the badge-out records gathered so far are
 * flushed. Optional cleanup follows, and a run row is logged last. One connection, the shared
 * result counters and the error list carry state through every step, and the error list decides
 * the logged status.
 */
using System.Data;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FuelProviderPullService : IFuelProviderPullService
{
    public async Task<FuelProviderPullResultDto> PullTransactionsAsync(
        string? triggerType, string? triggeredBy, int? batchSize, CancellationToken cancellationToken)
    {
        var startTime = DateTime.UtcNow;
        var result = new FuelProviderPullResultDto();
        var errors = new List<string>();
        // A null batch size falls back to the configured default.
        var actualBatchSize = batchSize ?? _options.DefaultBatchSize;

        // The connection is opened before the try block and disposed when the method exits. The
        // same connection serves every query, save, flush, cleanup and run-log call below.
        using var conn = await _db.CreateAsync();

        try
        {
            // This early return writes no run row, unlike the blackout path. The caller sees only
            // the error message.
            if (_options.Enabled == false)
            {
                errors.Add($"Integration '{_options.Code}' is disabled.");
                result.ErrorMessages = errors;
                return result;
            }

            // The check uses the captured start time, so one run is judged by a single instant. A
            // skipped run still logs a row with zero counts and status "Skipped".
            if (IsWithinBlackoutWindow(startTime))
            {
                await LogRunAsync(conn, new
                {
                    integration_code = _options.Code,
                    trigger_type = triggerType ?? "Scheduled",
                    triggered_by = triggeredBy,
                    started_utc = startTime,
                    finished_utc = DateTime.UtcNow,
                    total_records_fetched = 0,
                    new_records_saved = 0,
                    duplicates_found = 0,
                    in_progress_skipped = 0,
                    run_status = "Skipped",
                    error_detail = "Skipped: within DPR RMS blackout window",
                    run_season = GetCurrentSeason(startTime),
                    created_by = "SYSTEM"
                }, cancellationToken);

                result.IsSkipped = true;
                result.Message = "Skipped: within DPR RMS blackout window.";
                return result;
            }

            // Check last AsyncCursorToken for the integration
            var integrationId = await conn.QueryFirstOrDefaultAsync<string>(
                "SELECT integration_id FROM outside_inj_integration_setup WHERE integration_code = @Code",
                new { _options.Code });

            // While this stays null, no filter parameter is sent, so the request carries only a
            // limit.
            string? currentCursorToken = null;
            if (integrationId != null)
            {
                var lastCheckpoint = await conn.QueryFirstOrDefaultAsync<string>(
                    "SELECT Checkpoint FROM IntegrationCheckpoints WHERE Id = @Id",
                    new { Id = integrationId });

                if (!string.IsNullOrEmpty(lastCheckpoint))
                {
                    // A stored checkpoint "abc" becomes JSON {"AsyncCursorToken":"abc"}. That JSON
                    // is base64url-encoded and then escaped so it can sit in the query string as
                    // the filter value.
                    var cursorFilter = new { AsyncCursorToken = lastCheckpoint };
                    var cursorJson = JsonSerializer.Serialize(cursorFilter);
                    var encoded = IntegrationUriBuilder.Base64UrlEncode(cursorJson);
                    currentCursorToken = Uri.EscapeDataString(encoded);
                }
            }

            var client = await _httpClientFactory.GetOrRefreshClientAsync();
            var allSavedPtIds = new List<string>();

            // Incremental pull + badge_out flush
            while (result.TotalFetched < _options.MaxRecordsPerRun)
            {
                // The last page is shrunk so the cap is not overshot. With a cap of 1000, a batch
                // size of 300 and 900 already fetched, remaining is 100 and fetchSize is 100.
                var remaining = _options.MaxRecordsPerRun - result.TotalFetched;
                var fetchSize = Math.Min(actualBatchSize, remaining);

                // Build URL
                var queryParameters = $"limit={fetchSize}" + (currentCursorToken != null ? $"&filter={currentCursorToken}" : string.Empty);

                var builtUrl = BuildEffectiveEndpointUrl(_options.BaseUrl, _options.TransactionRecordsPath, queryParameters);

                // Acquire session token
                var sessionToken = await _sessionTokenService.GetValidTokenAsync(cancellationToken);
                if (string.IsNullOrWhiteSpace(sessionToken))
                {
                    errors.Add("No DPR session token. Pull cannot proceed.");
                    break;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, builtUrl);
                // TryAddWithoutValidation allows this custom header name to be added without
                // header-format checks.
                request.Headers.TryAddWithoutValidation("sessionToken", sessionToken);
                // Further configured headers are applied after the session token, using the HMAC
                // service.
                await PullConnector.ApplyHeadersAsync(_options, _hmacService, request, cancellationToken);

                _logger.LogInformation("Pulling records from DPR RMS. Limit={Limit} Mode=Increm IsLoadMoreInProgressRecord=False", fetchSize);

                var response = await client.SendAsync(request, cancellationToken);
                var content = await response.Content.ReadAsStringAsync();

                // The logged body is cut to 2000 characters so large payloads do not flood the
                // log.
                _logger.LogInformation("Pull response: Status={StatusCode} Body={Body}",
                    (int)response.StatusCode, content.Length <= 2000 ? content : content[..2000] + "...");

                // A failed status stops paging but does not end the method. Cleanup and the run
                // log still run, with the first 500 characters of the body recorded as the error.
                if (!response.IsSuccessStatusCode)
                {
                    errors.Add($"GET records HTTP {(int)response.StatusCode}: {content[..Math.Min(500, content.Length)]}");
                    _logger.LogWarning("GET records returned HTTP {StatusCode}", (int)response.StatusCode);
                    break;
                }

                var parsed = PullNormalizer.ParseTransactionsPayload(content);
                _logger.LogInformation("Pull: received {Count} record(s)", parsed.Count);

                // The fetched total is added before saving, so it includes duplicates and skipped
                // in-progress records, and it drives the loop cap.
                result.TotalFetched += parsed.Count;

                if (parsed.Count == 0)
                {
                    _logger.LogInformation("Pull complete (no more records).");
                    break;
                }

                // Save transactions
                var saveResult = await SaveBatchAsync(conn, parsed, cancellationToken);
                result.NewSaved += saveResult.NewSaved;
                result.Duplicates += saveResult.Duplicates;
                result.InProgressSkipped += saveResult.InProgressSkipped;

                // Capture PtIds for badge_out flush (before Storage Cleanup deletes them)
                allSavedPtIds.AddRange(parsed.Select(x => x.PtId?.ToString()).Where(id => !string.IsNullOrWhiteSpace(id))!);

                // Flush badge_out in-flight transactions accumulated so far
                var badgeOutPtIdSubset = allSavedPtIds.Distinct().ToList();

                // The ID list grows across pages, so each flush also resends IDs from earlier
                // pages; Distinct only removes repeats.
                if (badgeOutPtIdSubset.Count > 0)
                {
                    // Refresh client and session token when badge_out records are in progress
                    if (badgeOutPtIdSubset.Any(id => parsed.Any(p => p.PtId.ToString() == id && SmartPullService.IsBadgeOutInProgress(p))))
                    {
                        // The client and token are refreshed only when the current page holds a
                        // badge-out record that is still in progress.
                        client = await _httpClientFactory.GetOrRefreshClientAsync();
                        sessionToken = await _sessionTokenService.GetValidTokenAsync(cancellationToken);
                    }

                    // The flush uses the same connection, client and token as the pull loop.
                    var badgeOutResult = await FlushBadgeOutBatchAsync(conn, "TPR_OUT_MILL", badgeOutPtIdSubset,
                        client, sessionToken, cancellationToken);
                    _logger.LogInformation("Badge-out flush: Completed={Completed}", badgeOutResult.Completed);
                }

                // Delay between pages if needed
                if (result.TotalFetched < _options.MaxRecordsPerRun && parsed.Count == fetchSize)
                {
                    // The delay applies only after a full page while still under the cap. A short
                    // page, for example 120 of 300, skips the delay but still loops for another
                    // request.
                    await Task.Delay(_options.InterPageDelayMs, cancellationToken);
                }
            }

            // Storage Cleanup
            if (_options.CleanupEnabled)
            {
                // Cleanup failures are logged only. They do not add to the error list, so the run
                // status stays unaffected.
                try
                {
                    var cleanupResult = await RunCleanupAsync(conn, cancellationToken);
                    _logger.LogInformation(
                        "Cleanup finished: InProgressReady={Ready} MarkedToDelete={Marked} Deleted={Deleted} PurgeReady={PurgeReady} PurgedTransactions={Purged}",
                        cleanupResult.ReadyToMarkCount, cleanupResult.MarkedForDeletionCount,
                        cleanupResult.DeletedCount, cleanupResult.PurgeReadyCount, cleanupResult.PurgedTransactionCount);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the general catch below does not swallow it.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Cleanup error.");
                }
            }

            // Log run
            var finishTime = DateTime.UtcNow;
            // Any collected error marks the run "Error", with the messages joined by "; ". The
            // season is taken from the start time.
            await LogRunAsync(conn, new
            {
                integration_code = _options.Code,
                trigger_type = triggerType ?? "Scheduled",
                triggered_by = triggeredBy,
                started_utc = startTime,
                finished_utc = finishTime,
                total_records_fetched = result.TotalFetched,
                new_records_saved = result.NewSaved,
                duplicates_found = result.Duplicates,
                in_progress_skipped = result.InProgressSkipped,
                run_status = errors.Count == 0 ? "Success" : "Error",
                error_detail = errors.Count > 0 ? string.Join("; ", errors) : null,
                run_season = GetCurrentSeason(startTime),
                created_by = "SYSTEM"
            }, cancellationToken);

            // Start and finish times are set only on this completed path, so disabled and skipped
            // results leave them unset.
            result.StartedUtc = startTime;
            result.FinishedUtc = finishTime;
            result.ErrorMessages = errors;
            result.Message = $"Pull completed. Fetched={result.TotalFetched}, New={result.NewSaved}, Dupes={result.Duplicates}, InProgressSkipped={result.InProgressSkipped}";

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates without logging or a run row.
            throw;
        }
        catch (Exception ex)
        {
            // Other failures are logged and rethrown, and no run row is written for them.
            _logger.LogError(ex, "FuelProviderPull failed");
            throw;
        }
    }
}
