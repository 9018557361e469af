/*
 * Runs one full invoice pull across the primary account and every distinct secondary account
 * configured under API server 1, then writes a single run-log entry that sums up the results.
 * ExecuteFullConfiguredPullAsync opens one connection and checks a global disable switch before
 * anything else. It then calls PullAndSyncTransactions for the primary account and each remaining
 * child account, folding every result into shared counters through a local function. From those
 * counters it derives a status, a summary message and the returned object. Two static helpers
 * reduce account codes and depot names to a canonical form for comparison.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using FluentFTP;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TfnController : ControllerBase
{
    /// <summary>
    /// NonAction stops ASP.NET Core routing this public controller method as an endpoint, so it can
    /// only be invoked from code.
    /// </summary>
    [NonAction]
    public async Task<object> ExecuteFullConfiguredPullAsync(string triggerType = "AUTO", string triggeredBy = "SYSTEM", CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        // These counters are captured and mutated by AccumulatePullResult, and are read again by
        // both the success path and the catch block.
        int totalSynced = 0;
        int totalMatched = 0;
        int accountsChecked = 0;
        var accountLabels = new List<string>();
        var allErrors = new List<string>();

        // Expects an OkObjectResult whose value exposes syncedCount, matchedOrdersCount,
        // errorCount, customerNumber and errors. Any other result type, or a missing member,
        // throws at runtime and ends in the outer catch.
        void AccumulatePullResult(IActionResult actionResult, string label)
        {
            int scanned = ((dynamic)((OkObjectResult)actionResult).Value).syncedCount;
            int matched = ((dynamic)((OkObjectResult)actionResult).Value).matchedOrdersCount;
            int errors = ((dynamic)((OkObjectResult)actionResult).Value).errorCount;
            string accountLabel = ((dynamic)((OkObjectResult)actionResult).Value).customerNumber;

            totalSynced += scanned;
            totalMatched += matched;
            accountsChecked += 1;
            accountLabels.Add(accountLabel);

            // Messages are copied only when errorCount is positive, each prefixed with the label,
            // e.g. "Primary TFN Account: timeout".
            if (errors > 0)
            {
                var messages = ((IEnumerable<dynamic>)((dynamic)((OkObjectResult)actionResult).Value).errors);
                foreach (var msg in messages)
                {
                    allErrors.Add($"{label}: {msg}");
                }
            }
        }

        // The connection is disposed when the method exits and is reused for every run-log write.
        using var conn = _dbConnectionFactory.CreateConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            conn.Open();

        // When the switch is on, no pull is attempted: an ERROR run is logged and the method
        // returns early with a single counted error.
        bool isGloballyDisabled = await Services.ApiPullGuard.IsAllApiPullDisabledAsync(conn);
        if (isGloballyDisabled)
        {
            if (_processRunLogService != null)
            {
                await _processRunLogService.RecordRunAsync(new Services.ProcessRunLogWriteRequest
                {
                    ProcessKey = "TFN_INVOICE_PULL",
                    TriggerType = triggerType,
                    TriggeredBy = triggeredBy,
                    Status = "ERROR",
                    StartedAt = startedAt,
                    CompletedAt = DateTime.Now,
                    ErrorCount = 1,
                    SummaryMessage = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.",
                    ErrorDetails = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection."
                }, conn);
            }
            return new
            {
                success = false,
                accounts_checked = 0,
                total_synced = 0,
                total_matched = 0,
                total_errors = 1,
                error = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection."
            };
        }

        try
        {
            // No customerNumber is passed here, so PullAndSyncTransactions picks the primary
            // account itself.
            var primaryActionResult = await PullAndSyncTransactions(environment: "LIVE", triggeredBy: triggeredBy);
            AccumulatePullResult(primaryActionResult, "Primary TFN Account");

            // A failure in the child lookup or in any child pull becomes one warning here, so the
            // primary result and any children already counted are kept.
            try
            {
                var primaryServerAccount = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT apiaccount FROM apiservers WHERE apino = 1 LIMIT 1;");
                // A missing row gives "". For "AB/12345" the prefix is "AB" and the short code is
                // "12345"; for "12345" the prefix is "" and the short code is "12345".
                string primaryFullCode = Convert.ToString(primaryServerAccount?.apiaccount ?? "").Trim();
                string primaryPrefix = primaryFullCode.Contains('/') ? primaryFullCode.Split('/')[0].Trim() : "";
                string primaryShort = primaryFullCode.Contains('/') ? primaryFullCode.Split('/').Last().Trim() : primaryFullCode;

                var childAccounts = await conn.QueryAsync<string>(@"
                        SELECT DISTINCT TRIM(apiaccountno) 
                        FROM apiserverschild 
                        WHERE apiserverno = 1 
                          AND apiaccountno IS NOT NULL 
                          AND TRIM(apiaccountno) != '';");

                var childAccountList = childAccounts.ToList();
                // Seeding the set with the primary short code stops a child row that names the
                // primary account from being pulled twice; the comparison ignores case.
                var processedShorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(primaryShort))
                    processedShorts.Add(primaryShort);

                foreach (var childAccountRaw in childAccountList)
                {
                    // Cancellation is checked only between accounts, because the token is not
                    // passed to PullAndSyncTransactions.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    string childCode = childAccountRaw.Trim();
                    // Deduplication uses only the part after the last slash, so "AB/777" and "777"
                    // count as the same account.
                    string childShort = childCode.Contains('/') ? childCode.Split('/').Last().Trim() : childCode;

                    if (!string.IsNullOrWhiteSpace(childShort) && !processedShorts.Contains(childShort))
                    {
                        processedShorts.Add(childShort);

                        // Construct 'PREFIX/CODE' if child code is short format but primary code has prefix
                        string effectiveCustNo = (!childCode.Contains('/') && !string.IsNullOrWhiteSpace(primaryPrefix))
                            ? $"{primaryPrefix}/{childCode}"
                            : childCode;

                        var actionResult = await PullAndSyncTransactions(customerNumber: effectiveCustNo, environment: "LIVE", triggeredBy: triggeredBy);
                        AccumulatePullResult(actionResult, effectiveCustNo);
                    }
                }
            }
            catch (Exception childEx)
            {
                allErrors.Add($"Secondary TFN account lookup warning: {childEx.Message}");
            }

            // No errors gives SUCCESS; errors with at least one matched order give WARNING; errors
            // with no match give ERROR. For example, 2 errors and 3 matched yields WARNING.
            string status = allErrors.Count == 0 ? "SUCCESS" : (totalMatched > 0 ? "WARNING" : "ERROR");
            // Only the first collected error is quoted; the full list goes into ErrorDetails and
            // DetailsJson.
            string summaryMessage = allErrors.Count == 0
                ? (totalMatched > 0
                    ? $"TFN pull finalized {totalMatched} diesel order(s) across {accountsChecked} account(s) ({totalSynced} completed transaction(s) checked)."
                    : $"TFN pull checked {totalSynced} transaction(s) across {accountsChecked} account(s). No open orders required finalization.")
                : (totalMatched > 0
                    ? $"TFN pull finalized {totalMatched} order(s) with {allErrors.Count} issue(s): {allErrors[0]}"
                    : $"TFN pull encountered {allErrors.Count} error(s): {allErrors[0]}");

            if (_processRunLogService != null)
            {
                await _processRunLogService.RecordRunAsync(new Services.ProcessRunLogWriteRequest
                {
                    ProcessKey = "TFN_INVOICE_PULL",
                    TriggerType = triggerType,
                    TriggeredBy = triggeredBy,
                    Status = status,
                    StartedAt = startedAt,
                    CompletedAt = DateTime.Now,
                    FetchedCount = totalSynced,
                    ProcessedCount = totalMatched,
                    ErrorCount = allErrors.Count,
                    AccountOrPartner = accountLabels.Count > 0 ? string.Join(", ", accountLabels) : null,
                    SummaryMessage = summaryMessage,
                    ErrorDetails = allErrors.Count > 0 ? string.Join(Environment.NewLine, allErrors) : null,
                    DetailsJson = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        accounts_checked = accountsChecked,
                        account_labels = accountLabels,
                        total_synced = totalSynced,
                        total_matched = totalMatched,
                        errors = allErrors
                    })
                }, conn);
            }

            // success is false only when there are errors and nothing matched, which mirrors the
            // ERROR status; total_updated repeats total_matched.
            return new
            {
                success = allErrors.Count == 0 || totalMatched > 0,
                status = status,
                accounts_checked = accountsChecked,
                total_synced = totalSynced,
                total_matched = totalMatched,
                total_updated = totalMatched,
                total_errors = allErrors.Count,
                errors = allErrors,
                message = summaryMessage
            };
        }
        catch (Exception ex)
        {
            if (_processRunLogService != null)
            {
                // Whatever was counted before the exception is still logged. ErrorCount adds one
                // for the exception itself, so it is never below 1.
                await _processRunLogService.RecordRunAsync(new Services.ProcessRunLogWriteRequest
                {
                    ProcessKey = "TFN_INVOICE_PULL",
                    TriggerType = triggerType,
                    TriggeredBy = triggeredBy,
                    Status = "ERROR",
                    StartedAt = startedAt,
                    CompletedAt = DateTime.Now,
                    FetchedCount = totalSynced,
                    ProcessedCount = totalMatched,
                    ErrorCount = Math.Max(1, allErrors.Count + 1),
                    AccountOrPartner = accountLabels.Count > 0 ? string.Join(", ", accountLabels) : null,
                    SummaryMessage = "Unhandled error during TFN pull: " + ex.Message,
                    ErrorDetails = ex.ToString()
                }, conn);
            }
            // Rethrowing keeps the original stack trace, so the caller sees the failure after the
            // run has been logged.
            throw;
        }
    }

    /// <summary>
    /// Keeps the segment after the last slash, strips leading zeros and uppercases it. " ab/00123x
    /// " becomes "123X"; "000" becomes "0"; blank input gives an empty string.
    /// </summary>
    private static string NormalizeTfnCode(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        string full = raw.Trim();
        if (full.Contains('/'))
            full = full.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? full;
        string trimmed = full.TrimStart('0');
        return string.IsNullOrEmpty(trimmed) ? "0" : trimmed.ToUpperInvariant();
    }

    /// <summary>
    /// Produces an uppercase name where each run of non-alphanumeric characters becomes one space.
    /// With stripTfnPrefix, "tfn  Depot-North #2" becomes "DEPOT NORTH 2".
    /// </summary>
    private static string NormalizeDepotName(string raw, bool stripTfnPrefix = false)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        string upper = raw.Trim().ToUpperInvariant();
        // The prefix test runs after uppercasing, so any casing of "tfn " matches, and the Trim
        // removes spaces left after it.
        if (stripTfnPrefix && upper.StartsWith("TFN ")) upper = upper.Substring(4).Trim();
        var sb = new System.Text.StringBuilder(upper.Length);
        // lastSpace collapses consecutive separators, so " #" yields a single space rather than
        // two.
        bool lastSpace = false;
        foreach (char c in upper)
        {
            if (char.IsLetterOrDigit(c)) { sb.Append(c); lastSpace = false; }
            else if (!lastSpace) { sb.Append(' '); lastSpace = true; }
        }
        // Separators at either end turn into edge spaces, which this final Trim removes.
        return sb.ToString().Trim();
    }
}
