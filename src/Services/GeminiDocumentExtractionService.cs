/*
 * Works out per-company AI document-ingestion settings and answers whether a given ingestion
 * workflow is enabled. It combines a master toggle from a central customer account with
 * per-workflow Y/N flags from the tenant database's companyinfo table. IsAiFeatureEnabledAsync
 * calls GetCompanyAiSettingsAsync on each check, so every check reads both sources again. Two
 * private helpers resolve the Gemini API key and model name from configuration, with fallbacks.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.DTOs;
using Talnomex.Dashboard.Backend.ViewModels;

namespace Talnomex.Dashboard.Backend.Services;

public partial class GeminiDocumentExtractionService : IGeminiDocumentExtractionService
{
    public async Task<CompanyAiIngestionSettingsDto> GetCompanyAiSettingsAsync(string? companyDb = null)
    {
        // An empty or whitespace companyDb falls back to the factory's default database name.
        // Otherwise the trimmed value is used, so " abc " targets "abc".
        string targetDb = !string.IsNullOrWhiteSpace(companyDb) 
            ? companyDb.Trim() 
            : _dbConnectionFactory.DatabaseName;
            
        // 1. Read account parameters from centralized database
        var central = await ResolveCentralCustomerAccountAsync(targetDb);
        
        // The workflow flags keep their default values unless the block below sets them.
        var dto = new CompanyAiIngestionSettingsDto
        {
            CompanyDb = targetDb,
            AccountNo = central.AccountNo,
            CompanyName = central.CompanyName,
            MasterAiEnabled = central.DoGeminiProcess
        };

        // Any failure while reading the tenant database is logged and swallowed. Callers then get
        // the DTO with its workflow flags unset rather than an exception.
        try
        {
            using var tenantConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);

            // COALESCE turns NULL columns into 'N'. When companyinfo has several rows, only the
            // one with the lowest COMPANYCODE is read.
            const string selectSql = @"
                    SELECT 
                        COALESCE(ai_ingest_loads_driver, 'N') AS LoadsDriver,
                        COALESCE(ai_ingest_loads_scan_upload, 'N') AS LoadsScanUpload,
                        COALESCE(ai_ingest_loads_subcontractor, 'N') AS LoadsSubcontractor,
                        COALESCE(ai_ingest_supp_inv_jobcards, 'N') AS SuppInvJobcards,
                        COALESCE(ai_ingest_supp_inv_misc, 'N') AS SuppInvMisc
                    FROM companyinfo
                    ORDER BY COMPANYCODE ASC
                    LIMIT 1;";

            var row = await tenantConn.QueryFirstOrDefaultAsync(selectSql);
            // When the master toggle is off, tenant flags are never copied, even if they hold Y.
            if (row != null && central.DoGeminiProcess)
            {
                // A flag is true only for "Y", ignoring case and surrounding whitespace. "N",
                // "yes", null or anything else gives false.
                dto.LoadsFromDriver = string.Equals((string)row.LoadsDriver?.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                dto.LoadsFromScanOrUpload = string.Equals((string)row.LoadsScanUpload?.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                dto.LoadsFromSubContractor = string.Equals((string)row.LoadsSubcontractor?.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                dto.SupplierInvoicesFromJobcards = string.Equals((string)row.SuppInvJobcards?.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                dto.SupplierInvoicesMisc = string.Equals((string)row.SuppInvMisc?.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read AI Ingestion flags from {CompanyDb}.companyinfo; defaulting all AI workflows to OFF.", targetDb);
        }

        return dto;
    }
    
    public async Task<bool> IsAiFeatureEnabledAsync(string? companyDb, AiIngestionFeature feature)
    {
        // 1. Check Master Account Toggle in Central Customers database
        var settings = await GetCompanyAiSettingsAsync(companyDb);
        // This duplicates the gating inside GetCompanyAiSettingsAsync, so a disabled master toggle
        // returns false before any feature lookup.
        if (!settings.MasterAiEnabled)
        {
            return false; // Master toggle is OFF!
        }

        // 2. Check specific micro-level toggle for sub-company
        return feature switch
        {
            AiIngestionFeature.LoadsFromDriver => settings.LoadsFromDriver,
            AiIngestionFeature.LoadsFromScanOrUpload => settings.LoadsFromScanOrUpload,
            AiIngestionFeature.LoadsFromSubContractor => settings.LoadsFromSubContractor,
            AiIngestionFeature.SupplierInvoicesFromJobcards => settings.SupplierInvoicesFromJobcards,
            AiIngestionFeature.SupplierInvoicesMisc => settings.SupplierInvoicesMisc,
            _ => false
        };
    }
    
    /// <summary>
    /// Sources are tried in order: the nested config key, the flat config key, then two environment
    /// variables, ending in an empty string. ?? skips only null, so a config value set to an empty
    /// string stops the chain there.
    /// </summary>
    private string ResolveGeminiApiKey() =>
        _configuration["GeminiSettings:ApiKey"]
        ?? _configuration["GeminiApiKey"]
        ?? Environment.GetEnvironmentVariable("GEMINI_API_KEY")
        ?? Environment.GetEnvironmentVariable("GOOGLE_API_KEY")
        ?? string.Empty;

    private string ResolveGeminiModel()
    {
        var model = _configuration["GeminiSettings:Model"]?.Trim();
        // A missing model, or either of the two listed names, is replaced by the default returned
        // below. Any other configured name is passed through trimmed.
        if (string.IsNullOrWhiteSpace(model) ||
            string.Equals(model, "gemini-2.0-flash", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(model, "gemini-2.5-flash", StringComparison.OrdinalIgnoreCase))
        {
            return "gemini-3.5-flash";
        }

        return model;
    }
}
