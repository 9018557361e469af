/*
 * Runs one batch pull of pending intercompany washbay orders through the core routine and, when a
 * run-log service is present, records the outcome afterwards. A shared semaphore serializes these
 * runs. The diagnostics object, filled by the core call, supplies the pending count, partner label
 * and error list for the log. Failures are logged as ERROR and rethrown.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services;

public partial class WashbayInvoicingService : IWashbayInvoicingService
{
public async Task<WashbayInvoicingOperationResult> SyncAllPendingIntercompanyWashbayOrdersFromSupplierAsync(
        string? partnerSupplierCode = null,
        string triggerType = "MANUAL",
        string triggeredBy = "SYSTEM")
    {
        // Acquired before the try, so the finally releases it only once it is held; a second
        // caller waits here until the current run ends.
        await _intercompanySyncLock.WaitAsync();
        DateTime startedAt = DateTime.Now;
        // Created outside the try so the catch can still report any pending count and partner
        // label gathered before the failure.
        SyncRunDiagnostics diag = new();
        try
        {
            WashbayInvoicingOperationResult result =
                await SyncAllPendingIntercompanyWashbayOrdersFromSupplierCoreAsync(partnerSupplierCode, diag);
            if (_processRunLogService != null)
            {
                // A message containing "encountered an error" marks errors even when Success is
                // true and the diagnostics list is empty.
                bool hasErrors =
                    !result.Success ||
                    diag.Errors.Count > 0 ||
                    (result.Message != null && result.Message.Contains("encountered an error", StringComparison.OrdinalIgnoreCase));
                // With errors, 3 processed orders give WARNING and 0 give ERROR.
                string status = !hasErrors
                    ? "SUCCESS"
                    : result.ProcessedCount > 0
                        ? "WARNING"
                        : "ERROR";
                // At least 1 when errors exist, e.g. a failure reported only through the message
                // counts as 1.
                int errorCount = hasErrors ? Math.Max(1, diag.Errors.Count) : 0;
                string? errorDetails = diag.Errors.Count > 0
                    ? string.Join(Environment.NewLine, diag.Errors)
                    : (hasErrors ? result.Message : null);
                await _processRunLogService.RecordRunAsync(
                    new ProcessRunLogWriteRequest{ProcessKey = "TALNOMEX_WASHBAY_PULL",TriggerType = triggerType,TriggeredBy = triggeredBy,Status = status,StartedAt = startedAt,CompletedAt = DateTime.Now,FetchedCount = diag.PendingCount,ProcessedCount = result.ProcessedCount,ErrorCount = errorCount,AccountOrPartner = diag.PartnerLabel ?? partnerSupplierCode,SummaryMessage = result.Message,ErrorDetails = errorDetails,DetailsJson = JsonSerializer.Serialize(new{mode = "BATCH_SYNC",pendingFound = diag.PendingCount,processedCount = result.ProcessedCount,generatedInvoices = result.GeneratedInvoiceNumbers,errors = diag.Errors})});
            }
            return result;
        }
        catch (Exception ex)
        {
            if (_processRunLogService != null)
            {
                await _processRunLogService.RecordRunAsync(
                    new ProcessRunLogWriteRequest{ProcessKey = "TALNOMEX_WASHBAY_PULL",TriggerType = triggerType,TriggeredBy = triggeredBy,Status = "ERROR",StartedAt = startedAt,CompletedAt = DateTime.Now,FetchedCount = diag.PendingCount,ProcessedCount = 0,ErrorCount = 1,AccountOrPartner = diag.PartnerLabel ?? partnerSupplierCode,SummaryMessage = $"Unhandled error during TalnoMex Washbay pull: {ex.Message}",ErrorDetails = ex.ToString()});
            }
            // Rethrows with the original stack after logging; the finally block still releases the
            // lock.
            throw;
        }
        finally
        {
            _intercompanySyncLock.Release();
        }
    
}
}
