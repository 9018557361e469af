/*
 * Builds a monthly summary of AI document-scan usage and billing for one company database from a
 * central scan log. It resolves the target database, billing month, central account and configured
 * rate, then queries with one connection and one parameter set. An aggregate query fills the
 * totals and the fixed per-source buckets, and a grouped query fills a free-form count per source.
 * If a query fails, the error is logged and the partly filled summary is still returned, so
 * callers get zeros instead of an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Extensions.Http;
using Talnomex.Dashboard.Backend.Models;
using System.Linq;

namespace Talnomex.Dashboard.Backend.Services;

public partial class GeminiDocumentExtractionService : IGeminiDocumentExtractionService
{
    public async Task<AiScanMonthlyUsageDto> GetMonthlyScanUsageAsync(string? companyDb = null, string? billedMonth = null)
    {
        // A blank or null companyDb falls back to the connection factory's own database name.
        string targetDb = !string.IsNullOrWhiteSpace(companyDb) ? companyDb.Trim() : _dbConnectionFactory.DatabaseName;

        // The month is a "yyyy-MM" key taken from UTC shifted by a fixed two hours, so 23:30 UTC
        // on a month's last day already counts toward the next month.
        string targetMonth = !string.IsNullOrWhiteSpace(billedMonth) ? billedMonth.Trim() : DateTime.UtcNow.AddHours(2).ToString("yyyy-MM");

        // This call and the rate lookup run outside the try block, so any exception they throw is
        // not caught by the handler below.
        var account = await ResolveCentralCustomerAccountAsync(targetDb);
        // The same configured rate goes into both rate fields of the summary.
        decimal billableRateZar = ResolveConfiguredBillableRateZar();

        var summary = new AiScanMonthlyUsageDto
        {
            BilledMonth = targetMonth,
            CompanyDb = targetDb,
            AccountNo = account.AccountNo,
            BillableRateZar = billableRateZar,
            RatePerScanZar = billableRateZar
        };

        try
        {
            using var conn = _dbConnectionFactory.CreateCentralStdbConnection();

            // Both queries share these parameters, so they read the same set of log rows.
            var queryParams = new { CompanyDb = targetDb, AccountNo = account.AccountNo, BilledMonth = targetMonth };

            // Rows match on a case-insensitive company name, or on the account number when one is
            // known. A scan is billable only with billable 'Y' and status 'SUCCESS', and a missing
            // page count counts as one page. For example, rows (SUCCESS,Y), (FAILED,Y) and
            // (SUCCESS,N) give TotalScans 3, BillableScans 1 and FailedScans 2. A SUCCESS row
            // whose billable is neither Y nor N falls into neither count.
            var statsRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT
                        COUNT(*) AS TotalScans,
                        COALESCE(SUM(CASE WHEN billable = 'Y' AND status = 'SUCCESS' THEN 1 ELSE 0 END), 0) AS BillableScans,
                        COALESCE(SUM(CASE WHEN status != 'SUCCESS' OR billable = 'N' THEN 1 ELSE 0 END), 0) AS FailedScans,
                        COALESCE(SUM(COALESCE(pagecount, 1)), 0) AS TotalPages,
                        COALESCE(SUM(COALESCE(tokencount, 0)), 0) AS TotalTokens,
                        COALESCE(SUM(COALESCE(direct_cost_zar, 0)), 0) AS TotalDirectCostZar,
                        COALESCE(SUM(CASE WHEN billable = 'Y' AND status = 'SUCCESS' THEN COALESCE(billable_amount_zar, 0) ELSE 0 END), 0) AS TotalBillableZar,
                        COALESCE(SUM(CASE WHEN source = 'TELEGRAM_DRIVER' THEN 1 ELSE 0 END), 0) AS LoadsDriverCount,
                        COALESCE(SUM(CASE WHEN source IN ('TRANSPORT_INVOICING', 'SCAN_AGENT', 'LOADS_SCAN_UPLOAD', 'DASHBOARD_UPLOAD') THEN 1 ELSE 0 END), 0) AS LoadsScanUploadCount,
                        COALESCE(SUM(CASE WHEN source = 'SUB_PORTAL' THEN 1 ELSE 0 END), 0) AS LoadsSubcontractorCount,
                        COALESCE(SUM(CASE WHEN source = 'SUPPLIER_INV_JOBCARD' THEN 1 ELSE 0 END), 0) AS SuppInvJobcardCount,
                        COALESCE(SUM(CASE WHEN source = 'SUPPLIER_INV_MISC' THEN 1 ELSE 0 END), 0) AS SuppInvMiscCount,
                        COALESCE(SUM(CASE WHEN source = 'FINANCIALS_PURCHASE_ENTRY' THEN 1 ELSE 0 END), 0) AS FinancialsPurchaseCount,
                        COALESCE(SUM(CASE WHEN source IN ('DIESEL_SLIP_DASHBOARD', 'TELEGRAM_DIESEL_SLIP') THEN 1 ELSE 0 END), 0) AS DieselSlipCount
                    FROM documentscanlog
                    WHERE (LOWER(companydb) = LOWER(@CompanyDb) OR (@AccountNo IS NOT NULL AND accountno = @AccountNo))
                      AND billed_month = @BilledMonth;", queryParams);

            // An aggregate query with no GROUP BY still returns one row when nothing matches, and
            // the COALESCE calls turn that row into zeros.
            if (statsRow != null)
            {
                // Convert.ToInt32 accepts whatever numeric type the provider returns. An overflow
                // throws into the catch below and leaves the fields set so far in place.
                summary.TotalScans = Convert.ToInt32(statsRow.TotalScans ?? 0);
                summary.BillableScans = Convert.ToInt32(statsRow.BillableScans ?? 0);
                summary.FailedScans = Convert.ToInt32(statsRow.FailedScans ?? 0);
                summary.TotalPages = Convert.ToInt32(statsRow.TotalPages ?? 0);
                summary.TotalTokens = Convert.ToInt32(statsRow.TotalTokens ?? 0);
                // Direct cost keeps 4 decimal places, while the billable amount is rounded to 2
                // decimal places for currency.
                summary.TotalDirectCostZar = Math.Round(Convert.ToDecimal(statsRow.TotalDirectCostZar ?? 0m), 4);
                summary.TotalBillableZar = Math.Round(Convert.ToDecimal(statsRow.TotalBillableZar ?? 0m), 2);

                summary.LoadsDriverCount = Convert.ToInt32(statsRow.LoadsDriverCount ?? 0);
                summary.LoadsScanUploadCount = Convert.ToInt32(statsRow.LoadsScanUploadCount ?? 0);
                summary.LoadsSubcontractorCount = Convert.ToInt32(statsRow.LoadsSubcontractorCount ?? 0);
                summary.SuppInvJobcardCount = Convert.ToInt32(statsRow.SuppInvJobcardCount ?? 0);
                summary.SuppInvMiscCount = Convert.ToInt32(statsRow.SuppInvMiscCount ?? 0);
                summary.FinancialsPurchaseCount = Convert.ToInt32(statsRow.FinancialsPurchaseCount ?? 0);
                summary.DieselSlipCount = Convert.ToInt32(statsRow.DieselSlipCount ?? 0);
            }

            // This query lists every distinct source, including ones outside the fixed buckets
            // above.
            var sourcesRows = await conn.QueryAsync<dynamic>(@"
                    SELECT source AS Source, COUNT(*) AS Cnt
                    FROM documentscanlog
                    WHERE (LOWER(companydb) = LOWER(@CompanyDb) OR (@AccountNo IS NOT NULL AND accountno = @AccountNo))
                      AND billed_month = @BilledMonth
                    GROUP BY source;", queryParams);

            foreach (var row in sourcesRows)
            {
                // Null or blank sources are skipped. Labels that differ only by surrounding spaces
                // share one key, and the last one read wins.
                string? label = row.Source?.ToString();
                if (!string.IsNullOrWhiteSpace(label))
                {
                    summary.ScansBySource[label.Trim()] = Convert.ToInt32(row.Cnt ?? 0);
                }
            }
        }
        catch (Exception ex)
        {
            // Partial results from before the failure stay in the summary that is returned.
            _logger.LogWarning(ex, "Could not query monthly AI scan usage from central stdbserver for {CompanyDb}.", targetDb);
        }

        return summary;
    }
}
