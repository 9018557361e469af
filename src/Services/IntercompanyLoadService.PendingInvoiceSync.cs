/*
 * Finds invoiced load consignments whose client invoice has not yet been sent, maps each one to an
 * intercompany partner by debtor code, and pushes each invoice through DispatchClientInvoiceAsync.
 * A run opens one connection, stops early if the API pull guard reports that pulling is disabled,
 * and queries up to 50 candidate rows. It then resolves partners through a per-run cache and
 * dispatches the invoices one by one, checking for cancellation between them. The counts are
 * folded into a status, and one entry is written to the process run log. Any exception becomes an
 * ERROR result with its own log entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class IntercompanyLoadService : IIntercompanyLoadService
    {
        public async Task<LoadPushSyncResultDto> SyncPendingClientLoadInvoicesAsync(string triggerType = "MANUAL", string triggeredBy = "SYSTEM", CancellationToken cancellationToken = default)
        {
            // Local time is captured before any work, so the run log's StartedAt covers the guard
            // check, the query and all dispatches.
            var startedAt = DateTime.Now;
            // The result starts as SUCCESS and is only downgraded by the guard, by dispatch
            // failures or by an exception.
            var result = new LoadPushSyncResultDto { Success = true, Status = "SUCCESS" };
            var partnerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var localConn = _dbConnectionFactory.CreateConnection();
                if (localConn.State != ConnectionState.Open)
                    localConn.Open();
                // When the guard says pulling is disabled, the method returns Success false with a
                // WARNING status before querying anything, and logs that outcome on the open
                // connection.
                if (await ApiPullGuard.IsAllApiPullDisabledAsync(localConn, null))
                {
                    result.Success = false;
                    result.Status = "WARNING";
                    result.Message = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.";
                    if (_processRunLogService != null)
                        await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                        {
                            ProcessKey = "TALNOMEX_LOAD_PUSH",
                            TriggerType = triggerType,
                            TriggeredBy = triggeredBy,
                            Status = "WARNING",
                            StartedAt = startedAt,
                            CompletedAt = DateTime.Now,
                            SummaryMessage = result.Message
                        }, localConn);
                    return result;
                }

                // A load qualifies only when it is invoiced with a number that is neither blank
                // nor '0'. It must not be cancelled, credited or already sent, and its invoice
                // date must be today or later. Its 'DI' audit row must not be sent to the client
                // or flagged as an export error, must be under two hours old, and must have a
                // reason. No 'DC' audit row may link to the invoice, and the load needs an order
                // number or a positive linked load. Because the WHERE clause tests columns of the
                // joined audit row, loads with no matching 'DI' row drop out. DISTINCT removes
                // duplicate audit matches, and the newest 50 loads are taken.
                const string unpushedSql = @"
                    SELECT DISTINCT
                        l.LOADCONNO AS LoadConNo,
                        TRIM(COALESCE(l.CINVOICENO, '')) AS InvoiceNo,
                        l.CINVOICEDDATE AS InvoiceDate,
                        TRIM(COALESCE(l.DEBCODE, '')) AS DebCode,
                        TRIM(COALESCE(c.DEBCODE, '')) AS ContractDebCode
                    FROM loadcons l
                    LEFT JOIN contracts c ON c.CONTRACTNO = l.CONTRACTNO
                    LEFT JOIN audittrans a ON a.TRANTYPE = 'DI' AND TRIM(a.TRANNO) = TRIM(l.CINVOICENO)
                    WHERE l.CINVOICED = 'Y'
                      AND TRIM(COALESCE(l.CINVOICENO, '')) != ''
                      AND TRIM(COALESCE(l.CINVOICENO, '')) != '0'
                      AND COALESCE(l.CANCEL, 'N') != 'Y'
                      AND COALESCE(l.CCREDIT, 'N') != 'Y'
                      AND COALESCE(l.SENDED, 'N') != 'Y'
                      AND COALESCE(a.SENDTOCLIENT, 'N') != 'Y'
                      AND COALESCE(a.EXPORTERROR, 'N') != 'Y'
                      AND l.CINVOICEDDATE >= CURDATE()
                      AND a.SYSTEMDATETIME >= DATE_SUB(NOW(), INTERVAL 2 HOUR)
                      AND TRIM(COALESCE(a.REASON, '')) != ''
                      AND NOT EXISTS (
                          SELECT 1 FROM audittrans dc
                          WHERE dc.TRANTYPE = 'DC' AND TRIM(dc.LINKEDINVNO) = TRIM(l.CINVOICENO)
                      )
                      AND (TRIM(COALESCE(l.CORDERNO, '')) != '' OR COALESCE(l.LINKEDLOADCON, 0) > 0)
                    ORDER BY l.LOADCONNO DESC
                    LIMIT 50;";

                var rows = (await localConn.QueryAsync<dynamic>(unpushedSql)).ToList();
                var partnerCache = new Dictionary<string, IntercompanyPartnerRecord?>(StringComparer.OrdinalIgnoreCase);
                var linkedLoads = new List<(int LoadConNo, string InvoiceNo, DateTime InvoiceDate, IntercompanyPartnerRecord Partner)>();
                foreach (var row in rows)
                {
                    // The load's own debtor code wins, and the contract's code is the fallback.
                    // For example, DebCode '' and ContractDebCode 'ABC' gives 'ABC'. If both are
                    // blank, the row is skipped.
                    string deb = Convert.ToString(row.DebCode ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(deb))
                        deb = Convert.ToString(row.ContractDebCode ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(deb))
                        continue;

                    // Null results are cached as well, so a debtor that does not resolve to a
                    // partner is looked up only once per run. The comparer lets 'abc' and 'ABC'
                    // share an entry.
                    if (!partnerCache.TryGetValue(deb, out var partner))
                    {
                        partner = await ResolvePartnerForClientAsync(localConn, deb);
                        partnerCache[deb] = partner;
                    }

                    if (partner is null)
                        continue;

                    int loadNo = Convert.ToInt32(row.LoadConNo);
                    string invNo = Convert.ToString(row.InvoiceNo ?? "").Trim();
                    // The invoice date falls back to today when it is null, cannot be converted or
                    // equals DateTime.MinValue. Otherwise its time part is dropped.
                    DateTime invDate = DateTime.Today;
                    try
                    {
                        if (row.InvoiceDate != null)
                        {
                            var parsedDate = Convert.ToDateTime(row.InvoiceDate);
                            if (parsedDate > DateTime.MinValue)
                                invDate = parsedDate.Date;
                        }
                    }
                    catch { }

                    linkedLoads.Add((loadNo, invNo, invDate, partner));
                }

                // FetchedCount counts only rows that resolved to a partner, not every row returned
                // by the query.
                result.FetchedCount = linkedLoads.Count;
                foreach (var item in linkedLoads)
                {
                    // Cancellation is checked only between dispatches. The loads left over count
                    // as neither processed nor failed, so the summary can report fewer than were
                    // fetched.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    // The set ignores case, so a partner name appears once in the log's
                    // AccountOrPartner field however many loads it had.
                    partnerNames.Add(item.Partner.PartnerName);
                    // The dispatch call is told not to log a process run, and this method records
                    // its own single entry after the loop.
                    var dispatch = await DispatchClientInvoiceAsync(item.LoadConNo, item.InvoiceNo, item.InvoiceDate, triggeredBy, logProcessRun: false);
                    if (dispatch.Success)
                    {
                        result.ProcessedCount++;
                        result.PushedInvoices.Add($"{item.InvoiceNo} (Load #{item.LoadConNo})");
                    }
                    else
                    {
                        result.ErrorCount++;
                        result.Errors.Add($"Load #{item.LoadConNo} ({item.InvoiceNo}): {dispatch.Message}");
                    }
                }

                // With 3 fetched, 2 pushed and 1 failed, the result is Success true with WARNING.
                // With 0 pushed and 2 failed, it is Success false with ERROR.
                if (result.ErrorCount > 0)
                {
                    result.Success = result.ProcessedCount > 0;
                    result.Status = result.ProcessedCount > 0 ? "WARNING" : "ERROR";
                    result.Message = $"Dispatched {result.ProcessedCount} of {result.FetchedCount} pending intercompany load invoice(s); {result.ErrorCount} failed.";
                }
                else if (result.FetchedCount == 0)
                {
                    result.Success = true;
                    result.Status = "SUCCESS";
                    result.Message = "No pending intercompany load consignment invoices awaiting push.";
                }
                else
                {
                    result.Success = true;
                    result.Status = "SUCCESS";
                    result.Message = $"Successfully pushed {result.ProcessedCount} intercompany load invoice(s).";
                }

                // The run log entry is written on the still-open local connection. DetailsJson
                // carries both the pushed invoice list and the error list.
                if (_processRunLogService != null)
                    await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                    {
                        ProcessKey = "TALNOMEX_LOAD_PUSH",
                        TriggerType = triggerType,
                        TriggeredBy = triggeredBy,
                        Status = result.Status,
                        StartedAt = startedAt,
                        CompletedAt = DateTime.Now,
                        FetchedCount = result.FetchedCount,
                        ProcessedCount = result.ProcessedCount,
                        ErrorCount = result.ErrorCount,
                        AccountOrPartner = partnerNames.Count > 0 ? string.Join(", ", partnerNames) : null,
                        SummaryMessage = result.Message,
                        ErrorDetails = result.Errors.Count > 0 ? string.Join(Environment.NewLine, result.Errors) : null,
                        DetailsJson = JsonSerializer.Serialize(new { pushedInvoices = result.PushedInvoices, errors = result.Errors })
                    }, localConn);
                return result;
            }
            catch (Exception ex)
            {
                // The local connection was declared inside the try block and is disposed by now,
                // so the run log call below is passed null. The counts keep whatever values were
                // reached before the failure.
                _logger.LogError(ex, "Error in SyncPendingClientLoadInvoicesAsync");
                result.Success = false;
                result.Status = "ERROR";
                result.ErrorCount++;
                result.Errors.Add(ex.Message);
                result.Message = "Intercompany load invoice push failed: " + ex.Message;
                if (_processRunLogService != null)
                    await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                    {
                        ProcessKey = "TALNOMEX_LOAD_PUSH",
                        TriggerType = triggerType,
                        TriggeredBy = triggeredBy,
                        Status = "ERROR",
                        StartedAt = startedAt,
                        CompletedAt = DateTime.Now,
                        FetchedCount = result.FetchedCount,
                        ProcessedCount = result.ProcessedCount,
                        ErrorCount = result.ErrorCount,
                        SummaryMessage = result.Message,
                        ErrorDetails = ex.ToString()
                    }, null);
                return result;
            }
        }
    }
}
