/*
 * Handles three pieces of intercompany washbay work: cancelling a local order, finding the
 * standard VAT rate for a date, and running a single-order invoice sync with run logging.
 * Cancellation updates washbaytrans inside one transaction and then, in that same transaction,
 * syncs the audit record and archives the order through WashbaysController helpers. It commits
 * only if a row actually changed. The VAT lookup reads vattable and falls back to a fixed rate.
 * The public sync method calls the core sync, then records the outcome in the process run log when
 * that service is present.
 */
using Dapper;
using System;
using System.Data;
using System.Text.Json;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Controllers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Talnomex.Dashboard.Backend.Services;

public partial class WashbayInvoicingService : IWashbayInvoicingService
{
    private async Task<bool> CancelLocalIntercompanyWashbayOrderAsync(System.Data.IDbConnection conn, int localOrderNo, DateTime? cancelDateTimeRaw)
    {
        // BeginTransaction requires an open connection, so a closed one is opened here first.
        if (conn.State != System.Data.ConnectionState.Open)
            conn.Open();

        // Missing dates and dates before year 2000, such as DateTime.MinValue, are replaced with
        // the current local time.
        DateTime cancelDateTime = cancelDateTimeRaw.HasValue && cancelDateTimeRaw.Value.Year >= 2000 
            ? cancelDateTimeRaw.Value 
            : DateTime.Now;

        using var cancelTran = conn.BeginTransaction();
        try
        {
            // UPDATE master washbaytrans table natively
            int rows = await conn.ExecuteAsync(@"
                    UPDATE washbaytrans
                    SET CANCELORDER = 'Y',
                        CANCELBY = 'APIUSER',
                        CANCELDATETIME = @CancelDt
                    WHERE ORDERNO = @OrderNo
                      AND COALESCE(CANCELORDER, 'N') != 'Y'
                      AND COALESCE(CINVOICED, 'N') != 'Y'
                      AND COALESCE(SINVOICED, 'N') != 'Y';", new { CancelDt = cancelDateTime, OrderNo = localOrderNo }, cancelTran);

            // The WHERE guards give zero rows when the order is missing, already cancelled, or
            // customer- or supplier-invoiced. In that case nothing is audited or archived and the
            // caller gets false.
            if (rows > 0)
            {
                // Both helpers share cancelTran, so the audit sync and the archive commit or roll
                // back together with the cancellation update.
                await WashbaysController.SyncWashbayAuditTransAsync(conn, localOrderNo, "APIUSER", cancelTran);
                await WashbaysController.ArchiveWashbayOrderToHistAsync(conn, cancelTran, localOrderNo, _logger);
                cancelTran.Commit();
                return true;
            }
            else
            {
                cancelTran.Rollback();
                return false;
            }
        }
        catch (Exception ex)
        {
            // The rollback is wrapped so that a failing rollback cannot hide the original
            // exception. Callers get false and never an exception.
            try { cancelTran.Rollback(); } catch { }
            _logger.LogError(ex, "Failed to propagate supplier cancellation to local washbay order #{OrderNo}", localOrderNo);
            return false;
        }
    }

    private static async Task<decimal> ResolveStandardVatRateAsync(IDbConnection conn, DateTime invoiceDate, System.Data.IDbTransaction? tran = null)
    {
        try
        {
            // NULL start or end dates are treated as open-ended. When several ranges cover the
            // date, the row with the latest STARTDATE wins.
            var rateTable = await conn.ExecuteScalarAsync<decimal?>(@"
                    SELECT VATPERC
                    FROM vattable
                    WHERE (@InvDate >= COALESCE(STARTDATE, '1900-01-01'))
                      AND (@InvDate <= COALESCE(ENDATE, '9999-12-31'))
                    ORDER BY STARTDATE DESC
                    LIMIT 1;", new { InvDate = invoiceDate.Date }, tran);

            // A missing or negative rate falls through to 15.00, and so does any query exception.
            // Valid rates are rounded to two places, so 14.996 becomes 15.00.
            if (rateTable.HasValue && rateTable.Value >= 0m)
            {
                return Math.Round(rateTable.Value, 2);
            }
        }
        catch
        {
        }

        return 15.00m;
    }

    public async Task<WashbayInvoicingOperationResult> SyncInterCompanyWashbayInvoiceAsync(int orderNo, string triggerType = "MANUAL", string triggeredBy = "SYSTEM")
    {
        DateTime startedAt = DateTime.Now;

        try
        {
            var result = await SyncInterCompanyWashbayInvoiceCoreAsync(orderNo);

            if (_processRunLogService != null)
            {
                // A failed result whose message says the supplier order "has not been invoiced" is
                // logged as SUCCESS with no error count, but with zero processed.
                bool isSupplierPending = !result.Success && result.Message != null && result.Message.Contains("has not been invoiced", StringComparison.OrdinalIgnoreCase);
                string status = result.Success || isSupplierPending ? "SUCCESS" : "ERROR";
                int errorCount = status == "ERROR" ? 1 : 0;

                // Successful runs always log at least one processed item, so a core count of 0 is
                // recorded as 1.
                await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                {
                    ProcessKey = "TALNOMEX_WASHBAY_PULL",
                    TriggerType = triggerType,
                    TriggeredBy = triggeredBy,
                    Status = status,
                    StartedAt = startedAt,
                    CompletedAt = DateTime.Now,
                    FetchedCount = 1,
                    ProcessedCount = result.Success ? Math.Max(1, result.ProcessedCount) : 0,
                    ErrorCount = errorCount,
                    AccountOrPartner = $"Order #{orderNo}",
                    SummaryMessage = result.Message,
                    ErrorDetails = status == "ERROR" ? result.Message : null,
                    DetailsJson = JsonSerializer.Serialize(new
                    {
                        Operation = "SINGLE_ORDER",
                        OrderNo = orderNo,
                        result.Success,
                        result.GeneratedInvoiceNumbers
                    })
                });
            }

            return result;
        }
        catch (Exception ex)
        {
            if (_processRunLogService != null)
            {
                await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                {
                    ProcessKey = "TALNOMEX_WASHBAY_PULL",
                    TriggerType = triggerType,
                    TriggeredBy = triggeredBy,
                    Status = "ERROR",
                    StartedAt = startedAt,
                    CompletedAt = DateTime.Now,
                    FetchedCount = 1,
                    ProcessedCount = 0,
                    ErrorCount = 1,
                    AccountOrPartner = $"Order #{orderNo}",
                    SummaryMessage = $"Exception syncing washbay order #{orderNo}: {ex.Message}",
                    ErrorDetails = ex.ToString()
                });
            }
            // The exception is rethrown after logging, so callers still see the failure.
            throw;
        }
    }
}
