/*
 * Declares Gemini-based extraction for general documents, diesel slips and supplier invoices. It
 * also declares company AI settings and per-feature checks, scan billing logs, monthly usage, and
 * template HTML synthesis from an uploaded file.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IGeminiDocumentExtractionService
    {
        /// <summary>
        /// The expected rule and rate are optional.
        /// </summary>
        Task<GeminiExtractionResult> ExtractDocumentDataAsync(byte[] fileBytes, string fileName, string? expectedRule = null, decimal? expectedRate = null);
        Task<GeminiDieselSlipResult> ExtractDieselSlipDataAsync(byte[] fileBytes, string fileName);
        Task<GeminiSupplierInvoiceResult> ExtractSupplierInvoiceDataAsync(byte[] fileBytes, string fileName);
        Task<bool> IsAiScanningEnabledForCompanyAsync(string companyDb);
        Task<CompanyAiIngestionSettingsDto> GetCompanyAiSettingsAsync(string? companyDb = null);
        /// <summary>
        /// The feature is one of the five AiIngestionFeature values.
        /// </summary>
        Task<bool> IsAiFeatureEnabledAsync(string companyDb, AiIngestionFeature feature);
        /// <summary>
        /// pageCount defaults to 1, both token splits to 0, and usedGeminiAi to true.
        /// </summary>
        Task LogScanBillingAsync(string companyDb, string docType, string fileName, int? loadconNo, int tokenCount, string source, bool isSuccess, int pageCount = 1, int promptTokens = 0, int outputAndThinkingTokens = 0, string? modelName = null, bool usedGeminiAi = true);
        /// <summary>
        /// The company and the billed month, a string, may both be null.
        /// </summary>
        Task<AiScanMonthlyUsageDto> GetMonthlyScanUsageAsync(string? companyDb = null, string? billedMonth = null);
        Task<string> SynthesizeTemplateHtmlAsync(byte[] fileBytes, string fileName, string? templateType = null, string? companyDb = null);
    }
}
