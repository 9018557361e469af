/*
 * Runs a polling loop that moves rows of the document_ingestion_queue table through a status
 * field. Every five seconds it checks whether AI scanning is on for the company database. If it
 * is, it takes up to five PENDING_SCAN rows and sends each one through a per-source feature check,
 * a loadcons lookup, a file read, the extraction service, a results update and a billing log. One
 * connection is opened per batch and shared by every item in it. Each item ends in
 * PENDING_VERIFICATION, REJECTED or FAILED, or stays SCANNED if the run stops partway.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public class DocumentIngestionWorker : BackgroundService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// Decides whether scanning and each ingestion feature are enabled, does the extraction and
    /// records billing.
    /// </summary>
    private readonly IGeminiDocumentExtractionService _extractionService;
    private readonly ILogger<DocumentIngestionWorker> _logger;

    public DocumentIngestionWorker(
        DbConnectionFactory dbConnectionFactory,
        IGeminiDocumentExtractionService extractionService,
        ILogger<DocumentIngestionWorker> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _extractionService = extractionService;
        _logger = logger;
    }

    /// <summary>
    /// Each cycle is wrapped in its own try, so a failing cycle is logged and retried after the
    /// delay rather than ending the service.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("DocumentIngestionWorker started. Listening for documents to process...");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The company-wide check uses the factory's DatabaseName. Each item's feature
                // check instead prefers the connection's own database name.
                bool isWorkerEnabled = await _extractionService.IsAiScanningEnabledForCompanyAsync(_dbConnectionFactory.DatabaseName);
                if (isWorkerEnabled)
                {
                    await ProcessPendingQueueBatchAsync(stoppingToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred in DocumentIngestionWorker execution cycle.");
            }

            // Sleep for 5 seconds before polling again for pending queue documents
            await Task.Delay(5000, stoppingToken);
        }

        _logger.LogInformation("DocumentIngestionWorker is stopping.");
    }

    private async Task ProcessPendingQueueBatchAsync(CancellationToken stoppingToken)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // Rows come oldest id first, at most five per pass. Any row not taken waits for a later
        // cycle five seconds on.
        var sql = @"
                SELECT 
                    id, source, subcode, loadconno, document_type, original_filename, raw_file_path, status
                FROM document_ingestion_queue
                WHERE status = 'PENDING_SCAN'
                ORDER BY id ASC
                LIMIT 5;";

        // The non-generic QueryAsync returns dynamic rows, so every column read below is cast by
        // hand.
        var pendingItems = await connection.QueryAsync(sql);

        foreach (var item in pendingItems)
        {
            // Cancellation is checked only between items. An item already in progress runs to
            // completion.
            if (stoppingToken.IsCancellationRequested) break;

            long queueId = (long)item.id;
            // A null loadconno stays null: the item is read like one whose load has no loadcons
            // row, and billed without a load number.
            int? loadconNo = (int?)item.loadconno;
            // A null path becomes empty. File.Exists returns false for an empty path, so the item
            // is marked FAILED further down.
            string filePath = (string)(item.raw_file_path ?? string.Empty);
            string fileName = (string)(item.original_filename ?? "doc.pdf");
            // A missing source defaults to SUB_PORTAL. It is then treated as a subcontractor
            // upload, including the manual-verification route when the feature is off.
            string source = (string)(item.source ?? "SUB_PORTAL");
            string docType = (string)(item.document_type ?? "WEIGHBRIDGE");

            try
            {
                // The item's database name is sent to the feature check and to billing. The
                // factory's name is used only when the connection reports none.
                string activeDb = !string.IsNullOrWhiteSpace(connection.Database) ? connection.Database : _dbConnectionFactory.DatabaseName;

                // Check if Ai Ingestion Feature flags are enabled
                AiIngestionFeature feature = source.ToUpperInvariant() switch
                {
                    "TELEGRAM_DRIVER" => AiIngestionFeature.LoadsFromDriver,
                    "SUB_PORTAL" => AiIngestionFeature.LoadsFromSubContractor,
                    _ => AiIngestionFeature.LoadsFromScanOrUpload
                };

                bool isFeatureEnabled = await _extractionService.IsAiFeatureEnabledAsync(activeDb, feature);
                if (!isFeatureEnabled)
                {
                    // With the feature off, subcontractor portal items still reach a person for
                    // verification. Every other source is rejected with a fixed reason.
                    if (string.Equals(source, "SUB_PORTAL", StringComparison.OrdinalIgnoreCase))
                    {
                        await connection.ExecuteAsync(
                            "UPDATE document_ingestion_queue SET status = 'PENDING_VERIFICATION' WHERE id = @Id;",
                            new { Id = queueId });

                        _logger.LogInformation("AI Ingestion disabled for SUB_PORTAL on {CompanyDb}; routed queue item #{QueueId} directly to manual verification.", activeDb, queueId);
                        continue;
                    }

                    await connection.ExecuteAsync(@"
                                UPDATE document_ingestion_queue
                                SET status = 'REJECTED', rejection_reason = 'AI Ingestion disabled in Company Settings'
                                WHERE id = @Id;",
                        new { Id = queueId });

                    _logger.LogInformation("AI Ingestion disabled for {Source} on {CompanyDb}; skipped AI scan for queue item #{QueueId}.", source, activeDb, queueId);
                    continue;
                }

                // The item is marked SCANNED before the slow steps. The batch query takes only
                // PENDING_SCAN rows, so a later cycle will not pick the item up again while it is
                // in progress or if the run stops here.
                await connection.ExecuteAsync(
                    "UPDATE document_ingestion_queue SET status = 'SCANNED' WHERE id = @Id;",
                    new { Id = queueId });

                // When no loadcons row matches, including when loadconNo is null, baseDetails is
                // null. The null-conditional reads below then leave the OFFLOADING rule and no
                // agreed rate.
                var baseDetails = await connection.QueryFirstOrDefaultAsync(@"
                        SELECT 
                            INVLOADING, INVOFFLOADING, SINVRATE, CINVTONS, SUBCODE
                        FROM loadcons 
                        WHERE LOADCONNO = @LoadconNo LIMIT 1;",
                    new { LoadconNo = loadconNo });

                string expectedRule = "OFFLOADING";
                // Only an INVLOADING of "Y" or "y" switches the rule to LOADING. Any other value,
                // or a missing row, keeps OFFLOADING.
                if (string.Equals((string)baseDetails?.INVLOADING, "Y", StringComparison.OrdinalIgnoreCase))
                {
                    expectedRule = "LOADING";
                }

                decimal? agreedSubRate = null;
                // A rate of 0 or below counts as no agreed rate. For example, SINVRATE 45.50 gives
                // 45.50, while 0 gives null.
                if (baseDetails?.SINVRATE != null && Convert.ToDecimal(baseDetails.SINVRATE) > 0)
                {
                    agreedSubRate = Convert.ToDecimal(baseDetails.SINVRATE);
                }

                byte[]? fileBytes = null;
                if (File.Exists(filePath))
                {
                    fileBytes = await File.ReadAllBytesAsync(filePath, stoppingToken);
                }

                // An existing but zero-byte file fails the same way as a missing one.
                if (fileBytes == null || fileBytes.Length == 0)
                {
                    await connection.ExecuteAsync(@"
                            UPDATE document_ingestion_queue 
                            SET status = 'FAILED', rejection_reason = 'Physical file not found at path' 
                            WHERE id = @Id;",
                        new { Id = queueId });

                    continue;
                }

                // The expected rule and the agreed rate are passed so the extraction service knows
                // which weighbridge side to bill on and which subcontractor rate was agreed.
                GeminiExtractionResult extraction = await _extractionService.ExtractDocumentDataAsync(
                    fileBytes,
                    fileName,
                    expectedRule,
                    agreedSubRate);

                // Times, masses, JSON and confidence are always overwritten, even with nulls. The
                // sub_invoice columns use COALESCE, so a null extracted value keeps whatever the
                // row already held.
                await connection.ExecuteAsync(@"
                        UPDATE document_ingestion_queue SET
                            status = 'PENDING_VERIFICATION',
                            loadingst = @Loadingst,
                            loadinget = @Loadinget,
                            offloadingst = @Offloadingst,
                            offloadinget = @Offloadinget,
                            load_gross_mass = @LoadGross,
                            load_tare_mass = @LoadTare,
                            load_net_mass = @LoadNet,
                            off_gross_mass = @OffGross,
                            off_tare_mass = @OffTare,
                            off_net_mass = @OffNet,
                            calculated_invoice_mass = @CalcMass,
                            sub_invoice_no = COALESCE(@SubInvNo, sub_invoice_no),
                            sub_invoice_date = COALESCE(@SubInvDate, sub_invoice_date),
                            sub_invoice_rate = COALESCE(@SubInvRate, sub_invoice_rate),
                            sub_invoice_tons = COALESCE(@SubInvTons, sub_invoice_tons),
                            sub_invoice_subtotal = COALESCE(@SubInvSubt, sub_invoice_subtotal),
                            sub_invoice_vat = COALESCE(@SubInvVat, sub_invoice_vat),
                            sub_invoice_total = COALESCE(@SubInvTotal, sub_invoice_total),
                            ai_extracted_json = @RawJson,
                            confidence_score = @Confidence
                        WHERE id = @Id;",
                    new
                    {
                        Id = queueId,
                        Loadingst = extraction.Loadingst,
                        Loadinget = extraction.Loadinget,
                        Offloadingst = extraction.Offloadingst,
                        Offloadinget = extraction.Offloadinget,
                        LoadGross = extraction.LoadGrossMass,
                        LoadTare = extraction.LoadTareMass,
                        LoadNet = extraction.LoadNetMass,
                        OffGross = extraction.OffGrossMass,
                        OffTare = extraction.OffTareMass,
                        OffNet = extraction.OffNetMass,
                        CalcMass = extraction.CalculatedInvoiceMass,
                        SubInvNo = extraction.SubInvoiceNo,
                        SubInvDate = extraction.SubInvoiceDate,
                        SubInvRate = extraction.SubInvoiceRate,
                        SubInvTons = extraction.SubInvoiceTons,
                        SubInvSubt = extraction.SubInvoiceSubtotal,
                        SubInvVat = extraction.SubInvoiceVat,
                        SubInvTotal = extraction.SubInvoiceTotal,
                        RawJson = extraction.RawJson,
                        Confidence = extraction.ConfidenceScore
                    });

                // Billing is logged after the results are saved, whatever extraction.Success is.
                // If this call throws, the catch below changes the row from PENDING_VERIFICATION
                // to FAILED.
                await _extractionService.LogScanBillingAsync(
                    activeDb,
                    docType,
                    fileName,
                    loadconNo,
                    extraction.TokenCount,
                    source,
                    extraction.Success,
                    extraction.PageCount,
                    extraction.PromptTokens,
                    extraction.OutputAndThinkingTokens,
                    extraction.ModelUsed,
                    extraction.UsedGeminiAi
                );
                _logger.LogInformation("Successfully processed and queued document #{QueueId} for Load #{LoadConNo} verification.", queueId, loadconNo);
            }
            catch (Exception ex)
            {
                // A failure in any step from the feature check onward lands here. Only this item
                // is affected, and the loop moves on to the next one.
                _logger.LogError(ex, "Failed processing queue item #{QueueId}", queueId);

                // The exception text becomes the rejection reason. If this update throws too, the
                // error leaves the batch, and the remaining items wait for the outer handler and
                // the next cycle.
                await connection.ExecuteAsync(
                    "UPDATE document_ingestion_queue SET status = 'FAILED', rejection_reason = @Msg WHERE id = @Id;",
                    new { Id = queueId, Msg = ex.Message });
            }
        }
    }
}
