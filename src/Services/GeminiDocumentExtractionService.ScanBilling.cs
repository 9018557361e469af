/*
 * Records a Gemini document scan as a billing row in a central database. When the scan used AI,
 * LogScanBillingAsync resolves the company's central account and turns token counts into a rand
 * cost through CalculateGeminiDirectCostZar, using the rate from ResolveUsdZarRate. It then
 * derives the billable amount, trims text fields to fixed lengths and inserts one documentscanlog
 * row with Dapper. Any exception in that path is logged and swallowed, so a billing failure does
 * not reach the caller.
 */
using Dapper;
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class GeminiDocumentExtractionService : IGeminiDocumentExtractionService
    {
        /// <summary>
        /// The rate comes from the environment variable first, then the two configuration keys in
        /// that order. The first non-null source wins even if it fails to parse, in which case the
        /// fixed default is returned and the later sources are not tried.
        /// </summary>
        private decimal ResolveUsdZarRate()
        {
            var envRate = Environment.GetEnvironmentVariable("AI_SCAN_USD_ZAR_RATE");
            var configuredRate = envRate ?? _configuration["GeminiSettings:UsdZarRate"] ?? _configuration["StdbServer:UsdZarRate"];
            // Invariant culture makes a decimal point parse the same on any server locale, and
            // zero or negative rates are rejected.
            if (!string.IsNullOrWhiteSpace(configuredRate) &&
                decimal.TryParse(configuredRate.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var rate) &&
                rate > 0)
            {
                return rate;
            }

            return 18.50m;
        }

        private static (int Tokens, decimal DirectCostZar) CalculateGeminiDirectCostZar(int totalTokenCount, int promptTokens, int outputAndThinkingTokens, int pageCount, string modelName, decimal usdZarRate)
        {
            // Any model name containing "lite", in any case, uses the lower per-million rates,
            // while null or blank names get the higher ones.
            var isLiteModel = !string.IsNullOrWhiteSpace(modelName) && modelName.Contains("lite", StringComparison.OrdinalIgnoreCase);
            var inputUsdPerMillion = isLiteModel ? 0.10m : 0.30m;
            var outputUsdPerMillion = isLiteModel ? 0.40m : 2.50m;

            int safePromptTokens;
            int safeOutputTokens;
            // Split counts are preferred over the total. If output is missing but prompt is given,
            // output becomes total minus prompt, floored at zero; for example, total 1500 and
            // prompt 1000 give 500 output tokens.
            if (promptTokens > 0 || outputAndThinkingTokens > 0)
            {
                safePromptTokens = Math.Max(0, promptTokens);
                safeOutputTokens = outputAndThinkingTokens > 0
                    ? outputAndThinkingTokens
                    : Math.Max(0, totalTokenCount - safePromptTokens);
            }
            else if (totalTokenCount > 0)
            {
                // When only a total is known, 35% is treated as prompt and the rest as output, so
                // a total of 1000 gives 350 prompt and 650 output tokens.
                safePromptTokens = (int)Math.Round(totalTokenCount * 0.35m);
                safeOutputTokens = Math.Max(0, totalTokenCount - safePromptTokens);
            }
            else
            {
                // When no counts are known, the estimate comes from the page count: 2 pages give
                // max(800, 1200) = 1200 prompt tokens plus a fixed 512 output.
                safePromptTokens = Math.Max(800, pageCount * 300 + 600);
                safeOutputTokens = 512;
            }

            var safeTokens = safePromptTokens + safeOutputTokens;
            // For a non-lite model, 1000 prompt and 2000 output tokens cost 0.0003 + 0.005 =
            // 0.0053 USD, which at a rate of 20 becomes R0.1060.
            var directUsdCost = ((safePromptTokens / 1_000_000m) * inputUsdPerMillion) + ((safeOutputTokens / 1_000_000m) * outputUsdPerMillion);
            var directZarCost = Math.Round(directUsdCost * usdZarRate, 4);
            // Any non-zero token usage is kept from rounding to a zero cost at four decimals.
            if (safeTokens > 0 && directZarCost < 0.0001m)
            {
                directZarCost = 0.0001m;
            }

            return (safeTokens, directZarCost);
        }

        public async Task LogScanBillingAsync(string companyDb, string docType, string fileName, int? loadconNo, int tokenCount, string source, bool isSuccess, int pageCount = 1, int promptTokens = 0, int outputAndThinkingTokens = 0, string? modelName = null, bool usedGeminiAi = true)
        {
            // When a non-AI fallback handled the document, no row is written and only an
            // information log is emitted.
            if (!usedGeminiAi)
            {
                _logger.LogInformation(
                    "Skipping central stdbserver AI billing log for {FileName} ({Source}) because non-AI fallback was used.",
                    fileName,
                    source);
                return;
            }

            try
            {
                // A blank company database name falls back to the factory's default database name.
                var effectiveDb = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb.Trim();
                var central = await ResolveCentralCustomerAccountAsync(effectiveDb);

                var safePages = pageCount > 0 ? pageCount : 1;
                var usdZarRate = ResolveUsdZarRate();
                var (safeTokens, directCostZar) = CalculateGeminiDirectCostZar(tokenCount, promptTokens, outputAndThinkingTokens, safePages, modelName, usdZarRate);
                var configuredBillableRateZar = ResolveConfiguredBillableRateZar();
                var billableFlag = isSuccess ? "Y" : "N";
                // A successful scan bills the larger of the configured rate and twice the direct
                // cost; with a direct cost of R0.1060 the doubled figure is R0.2120. Failed scans
                // are recorded with flag N and zero billable.
                var billableZar = isSuccess
                    ? Math.Max(configuredBillableRateZar, Math.Round(directCostZar * 2.0m, 4))
                    : 0.0000m;
                // The timestamp is UTC shifted by two hours, and the billing month is taken from
                // that shifted time, so a scan at 23:30 UTC on the last day of a month lands in
                // the next month.
                var nowSa = DateTime.UtcNow.AddHours(2);
                var currentBillingMonth = nowSa.ToString("yyyy-MM");
                // The company name falls back to the database name when the account lookup gives
                // none.
                var safeCompanyName = central.CompanyName ?? effectiveDb;
                if (safeCompanyName.Length > 100) safeCompanyName = safeCompanyName.Substring(0, 100);

                var safeCompanyDb = effectiveDb.Length > 50 ? effectiveDb.Substring(0, 50) : effectiveDb;
                var safeDocType = (docType ?? "UNKNOWN").Trim();
                if (safeDocType.Length > 50) safeDocType = safeDocType.Substring(0, 50);

                // Only the file-name part of a path is stored, and a null name becomes a
                // placeholder.
                var shortFileName = Path.GetFileName(fileName ?? "document.pdf");
                if (shortFileName.Length > 255) shortFileName = shortFileName.Substring(0, 255);

                var safeSource = (source ?? "SYSTEM").Trim();
                if (safeSource.Length > 50) safeSource = safeSource.Substring(0, 50);

                // The insert goes to the central database rather than the company one, and the
                // connection is disposed when the method exits.
                using var conn = _dbConnectionFactory.CreateCentralStdbConnection();
                await conn.ExecuteAsync(@"
                    INSERT INTO documentscanlog 
                        (accountno, companyname, companydb, scandatetime, documenttype, filename, loadconno, pagecount, tokencount, source, status, billable, billed_month, direct_cost_zar, billable_amount_zar)
                    VALUES 
                        (@AccountNo, @CompanyName, @CompanyDb, @ScanDateTime, @DocType, @FileName, @LoadconNo, @PageCount, @TokenCount, @Source, @Status, @Billable, @BilledMonth, @DirectCostZar, @BillableZar);",
                    new
                    {
                        AccountNo = central.AccountNo,
                        CompanyName = safeCompanyName,
                        CompanyDb = safeCompanyDb,
                        ScanDateTime = nowSa,
                        DocType = safeDocType,
                        FileName = shortFileName,
                        LoadconNo = loadconNo,
                        PageCount = safePages,
                        TokenCount = safeTokens,
                        Source = safeSource,
                        Status = isSuccess ? "SUCCESS" : "FAILED",
                        Billable = billableFlag,
                        BilledMonth = currentBillingMonth,
                        DirectCostZar = directCostZar,
                        BillableZar = billableZar
                    });

                // When no model name was passed, the log shows a default label, while the cost
                // above used the non-lite rates.
                _logger.LogInformation("Logged AI scan billing to central stdbserver (central-db.example) for Account #{AccountNo} ({CompanyDb} - {CompanyName}), Source: {Source}, Model: {Model}, DocType: {DocType}, Pages: {Pages}, Tokens: {Tokens}, DirectCost: R{Cost:F4}, Billable({BillableFlag}): R{Billable:F2}",
                    central.AccountNo, safeCompanyDb, safeCompanyName, safeSource, modelName ?? "gemini-3.5-flash", safeDocType, safePages, safeTokens, directCostZar, billableFlag, billableZar);
            }
            catch (Exception ex)
            {
                // Because the exception is swallowed here, callers cannot tell whether the billing
                // row was written.
                _logger.LogError(ex, "Failed to write billing record to central stdbserver.documentscanlog on central-db.example");
            }
        }
    }
}
