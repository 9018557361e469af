/*
 * Exports diesel orders to a numbered batch for Pastel, builds a subcontractor account statement,
 * lists past export batches and wraps the intercompany diesel pull with a run-log entry. The
 * export creates one exportbatchfile row and stamps its number on each chosen dieseltrans order,
 * all in a single transaction. The statement joins account totals from subgeneralinfo with
 * uninvoiced orders and the 50 newest posted invoices. The batch list reads those same
 * exportbatchfile rows and counts the orders carrying each batch number. The sync wrapper runs the
 * core pull with a shared SyncRunDiagnostics object and turns its collected errors and counts into
 * a logged status.
 */
using System.Collections.Concurrent;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public partial class DieselInvoicingService : IDieselInvoicingService
{
    /// <summary>
    /// Export invoices to Pastel accounting system in a batch file.
    /// </summary>
    public async Task<InvoicingOperationResult> ExportPastelBatchAsync(List<int> orderNumbers, string exportUser = "SYSTEM")
    {
        // A null or empty list returns a failed result before any connection is opened, so no
        // batch number is used up.
        if (orderNumbers == null || orderNumbers.Count == 0)
        {
            return new InvoicingOperationResult
            {
                Success = false,
                Message = "Order numbers are required for Pastel export."
            };
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        connection.Open();

        // The batch record and all order updates share this transaction, so a failure on any order
        // leaves neither the batch row nor any flag behind.
        using var transaction = connection.BeginTransaction();
        try
        {
            // Get next batch number
            var nextBatchNo = await connection.ExecuteScalarAsync<int>(
                "SELECT COALESCE(MAX(CAST(BATCHNUMBER AS UNSIGNED)), 0) + 1 FROM exportbatchfile",
                transaction: transaction);

            // Makes sure numbering starts at 1 whenever the scalar comes back as zero or less.
            if (nextBatchNo <= 0)
            {
                nextBatchNo = 1;
            }

            // Create batch file record
            var actualUserCode = await ResolveActualUserCodeAsync(connection, exportUser, transaction);

            // The batch number is stored here as text, which is why the MAX query casts it to
            // UNSIGNED; without the cast "9" would sort above "10".
            await connection.ExecuteAsync(@"
INSERT INTO exportbatchfile (BATCHNUMBER, BATCHDATE, EXPORTBYCODE, TRANTYPE)
VALUES (@BatchNo, NOW(), @ExportUser, 'DIESEL')",
                new { BatchNo = nextBatchNo.ToString(), ExportUser = actualUserCode },
                transaction);

            // Update orders
            var updated = 0;
            // Orders are updated one by one and their affected rows are summed; an order number
            // with no matching row adds nothing, so the reported count can be lower than the list
            // length.
            foreach (var orderNo in orderNumbers)
            {
                var rows = await connection.ExecuteAsync(@"
UPDATE dieseltrans 
SET Exported = 'Y', 
    BatchNumber = @BatchNo 
WHERE ODERNO = @OrderNo",
                    new { BatchNo = nextBatchNo, OrderNo = orderNo },
                    transaction);
                updated += rows;
            }

            // Committed only after every update has run, so the batch and its orders become
            // visible together.
            transaction.Commit();

            return new InvoicingOperationResult
            {
                Success = true,
                Message = $"Exported {updated} diesel invoices to Pastel batch #{nextBatchNo}.",
                ProcessedCount = updated,
                GeneratedBatchNumber = nextBatchNo
            };
        }
        catch (Exception ex)
        {
            // Undoes the batch insert and any order flags already set, then reports the error text
            // instead of throwing.
            transaction.Rollback();
            _logger.LogError(ex, "Error exporting Pastel batch");
            return new InvoicingOperationResult
            {
                Success = false,
                Message = "Failed to export Pastel batch: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Get subcontractor statement for account management.
    /// </summary>
    public async Task<SubcontractorStatementDto?> GetSubcontractorStatementAsync(string subCode)
    {
        // Blank or whitespace codes return null, the same result as an unknown subcontractor.
        if (string.IsNullOrWhiteSpace(subCode))
        {
            return null;
        }

        // The connection is not opened here; Dapper opens and closes a closed connection around
        // each query.
        using var connection = _dbConnectionFactory.CreateConnection();

        // Get subcontractor info
        var subInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT CRNUMBER AS SubCode, CRNAME AS SubName, CreditLimit, CurrentBalance, OrderBalance
                FROM subgeneralinfo
                WHERE CRNUMBER = @SubCode",
            new { SubCode = subCode });

        // Without a subgeneralinfo row there is no statement, so the order queries are skipped.
        if (subInfo is null)
        {
            return null;
        }

        // Get uninvoiced orders
        var uninvoiced = await GetUninvoicedSubcontractorOrdersAsync(subCode);

        // Get posted invoices
        var posted = await connection.QueryAsync<dynamic>(@"
                SELECT dt.ODERNO AS OrderNo, dt.invoicenumber AS InvoiceNo, COALESCE(dt.INVOICEDATE, dt.ORDERDATE) AS OrderDate,
                       COALESCE(NULLIF(dt.INVOICELITERS, 0), dt.ORDERLITER, 0) AS Liters,
                       CASE
                           WHEN COALESCE(dt.INVOICELITERS, 0) > 0 AND COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0) > 0
                               THEN ROUND(dt.INVOICELITERS * COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0), 2) + COALESCE(dt.OILAMOUNT, 0) + COALESCE(dt.HANDELINGFEETOTAL, 0)
                           ELSE COALESCE(NULLIF(dt.INVOICEBALANCE, 0), NULLIF(dt.INVOICEAMOUNT, 0), dt.ORDERAMOUNT, 0)
                       END AS Amount,
                       dt.HORSEREGNO AS RegNo
                FROM dieseltrans dt
                WHERE dt.SUBCODE = @SubCode AND dt.INVOICED = 'Y' AND dt.CANCELORDER != 'Y'
                ORDER BY dt.ODERNO DESC LIMIT 50",
            new { SubCode = subCode });

        // Null header fields fall back to the requested code, an empty name or zero amounts. In
        // the posted query, Amount is liters times price plus oil and handling when both are
        // positive: 1000 liters at 20.5 gives 20500.00 plus those fees. Otherwise it takes the
        // first non-zero of balance, invoice amount or order amount.
        return new SubcontractorStatementDto
        {
            SubCode = Convert.ToString(subInfo.SubCode ?? subCode) ?? subCode,
            SubName = Convert.ToString(subInfo.SubName) ?? "",
            CreditLimit = Convert.ToDecimal(subInfo.CreditLimit ?? 0),
            CurrentBalance = Convert.ToDecimal(subInfo.CurrentBalance ?? 0),
            OrderBalance = Convert.ToDecimal(subInfo.OrderBalance ?? 0),
            UninvoicedOrders = uninvoiced,
            PostedInvoices = posted
        };
    }


    /// <summary>
    /// Get Pastel export batch history.
    /// </summary>
    public async Task<IEnumerable<PastelExportBatchDto>> GetPastelExportBatchesAsync()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // OrderCount is a subquery counting dieseltrans rows stamped with each batch number, and
        // only the 100 highest batch numbers by numeric value are returned.
        var batches = await connection.QueryAsync<PastelExportBatchDto>(@"
                SELECT 
                    COALESCE(eb.BATCHNUMBER, 0) AS AutoNo,
                    eb.BATCHNUMBER AS BatchNumber,
                    eb.BATCHDATE AS BatchDate,
                    eb.EXPORTBYCODE AS ExportByCode,
                    eb.TRANTYPE AS TranType,
                    (SELECT COUNT(*) FROM dieseltrans dt WHERE dt.BatchNumber = eb.BATCHNUMBER) AS OrderCount
                FROM exportbatchfile eb
                ORDER BY CAST(eb.BATCHNUMBER AS UNSIGNED) DESC
                LIMIT 100");
        return batches;
    }

    /// <summary>
    /// Pulls diesel orders ordered FROM this dashboard's supplier by our retail
    /// partners (intercompany) and records the outcome of the run in the process-run log.
    ///
    /// `partnerSupplierCode` (optional): when supplied, the sync is scoped to that
    /// single retail partner.
    /// </summary>
    public async Task<InvoicingOperationResult> SyncAllPendingIntercompanyOrdersFromSupplierAsync(
        string? partnerSupplierCode = null,
        string triggerType = "MANUAL",
        string triggeredBy = "SYSTEM")
    {
        var startedAt = DateTime.Now;
        // Filled in by the core pull with the pending count, partner label and error texts, then
        // read back here for the log entry.
        var diag = new SyncRunDiagnostics();
        try
        {
            var result = await SyncAllPendingIntercompanyOrdersFromSupplierCoreAsync(partnerSupplierCode, diag);

            if (_processRunLogService is not null)
            {
                // A run counts as failed if the core result failed, any diagnostic error was
                // gathered, or its message contains "encountered an error", even when Success is
                // true.
                var hasErrors = !result.Success
                    || diag.Errors.Count > 0
                    || (result is { Message: { } msg } && msg.Contains("encountered an error", StringComparison.OrdinalIgnoreCase));
                // Errors with some orders processed log as WARNING; for example, a failed result
                // with ProcessedCount 3 is a WARNING, while 0 is an ERROR.
                var status = hasErrors ? (result.ProcessedCount > 0 ? "WARNING" : "ERROR") : "SUCCESS";
                // At least one error is logged for a failed run even when no diagnostic messages
                // were gathered.
                var errorCount = hasErrors ? Math.Max(1, diag.Errors.Count) : 0;
                // Diagnostic errors are joined one per line; when there are none, a failed run's
                // message serves as the detail.
                var errorDetails = diag.Errors.Count > 0 ? string.Join(Environment.NewLine, diag.Errors) : (hasErrors ? result.Message : null);

                // Logging happens only when a run-log service is present; without it the result is
                // returned unchanged.
                await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                {
                    ProcessKey = "TALNOMEX_DIESEL_PULL",
                    TriggerType = triggerType,
                    TriggeredBy = triggeredBy,
                    Status = status,
                    StartedAt = startedAt,
                    CompletedAt = DateTime.Now,
                    FetchedCount = diag.PendingCount,
                    ProcessedCount = result.ProcessedCount,
                    ErrorCount = errorCount,
                    AccountOrPartner = diag.PartnerLabel ?? partnerSupplierCode,
                    SummaryMessage = result.Message,
                    ErrorDetails = errorDetails,
                    DetailsJson = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        source = "BATCH_SYNC",
                        fetchedSource = diag.PendingCount,
                        insertedInTalnomex = result.ProcessedCount,
                        invoices = result.GeneratedInvoiceNumbers,
                        errors = diag.Errors
                    })
                });
            }

            return result;
        }
        catch (Exception ex)
        {
            // Whatever diagnostics were gathered before the exception still supply the fetched
            // count and partner label.
            if (_processRunLogService is not null)
            {
                await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                {
                    ProcessKey = "TALNOMEX_DIESEL_PULL",
                    TriggerType = triggerType,
                    TriggeredBy = triggeredBy,
                    Status = "ERROR",
                    StartedAt = startedAt,
                    CompletedAt = DateTime.Now,
                    FetchedCount = diag.PendingCount,
                    ProcessedCount = 0,
                    ErrorCount = 1,
                    AccountOrPartner = diag.PartnerLabel ?? partnerSupplierCode,
                    SummaryMessage = "Unhandled error during TalnoMex Diesel pull: " + ex.Message,
                    ErrorDetails = ex.ToString()
                });
            }

            // Rethrown after logging so the caller still sees the failure.
            throw;
        }
    }
}
