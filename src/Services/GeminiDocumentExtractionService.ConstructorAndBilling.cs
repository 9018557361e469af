/*
 * Resolves per-company AI-scan settings, works out a billable rate, and estimates how many pages
 * an uploaded document has. IsAiScanningEnabledForCompanyAsync relies on
 * ResolveCentralCustomerAccountAsync. That method reads the company name from the tenant database,
 * uses it with the database name to pick one customer row in the central database, applies
 * substring fallbacks for the account number, and caches the result per database for five minutes.
 * Lookup errors are absorbed, and AI processing stays enabled when they occur. The rate resolver
 * and the page counter are independent helpers that touch no shared state.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class GeminiDocumentExtractionService : IGeminiDocumentExtractionService
    {
        /// <summary>
        /// Supplies the per-tenant connections, the central connection and the default database
        /// name used by the account lookup.
        /// </summary>
        private readonly Talnomex.Dashboard.Backend.Database.DbConnectionFactory _dbConnectionFactory;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly Microsoft.Extensions.Logging.ILogger<GeminiDocumentExtractionService> _logger;
        private readonly HttpClient _httpClient;

        public GeminiDocumentExtractionService(
            Talnomex.Dashboard.Backend.Database.DbConnectionFactory dbConnectionFactory,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            Microsoft.Extensions.Logging.ILogger<GeminiDocumentExtractionService> logger,
            HttpClient httpClient)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _configuration = configuration;
            _logger = logger;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns at least 1 on every path, so callers can multiply by it without a zero check.
        /// Either the extension or the leading bytes mark a file as a PDF. For example, "scan.bin"
        /// whose first four bytes match the signature counts as a PDF, while a "photo.jpg" that
        /// does not match counts as one page.
        /// </summary>
        public static int CountDocumentPages(byte[] fileBytes, string fileName)
        {
            if (fileBytes == null || fileBytes.Length == 0) return 1;
            
            string ext = System.IO.Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
            bool isPdf = ext == ".pdf";
            // The byte check needs four bytes, so files of one to three bytes without a .pdf
            // extension count as single pages.
            if (!isPdf && fileBytes.Length >= 4)
            {
                isPdf = fileBytes[0] == 0x25 && fileBytes[1] == 0x50 && fileBytes[2] == 0x44 && fileBytes[3] == 0x46;
            }

            if (!isPdf)
            {
                return 1;
            }

            try
            {
                // Latin-1 maps every byte to exactly one character, so the regex can scan the raw
                // binary content. A PDF with three matches yields 3, one with no matches falls
                // back to 1, and any failure while decoding or matching also yields 1.
                string text = System.Text.Encoding.Latin1.GetString(fileBytes);
                int count = PdfPageCountRegex.Matches(text).Count;
                return count > 0 ? count : 1;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// The environment variable wins over configuration. Because the fallback uses ??, a
        /// variable that is set but blank, negative or unparsable does not fall through to the
        /// configuration key and yields 1.50 instead. Parsing uses the invariant culture, so "2.75"
        /// reads as 2.75 whatever the server locale.
        /// </summary>
        private decimal ResolveConfiguredBillableRateZar()
        {
            string envRate = System.Environment.GetEnvironmentVariable("AI_SCAN_BILLABLE_RATE_ZAR") 
                          ?? _configuration["StdbServer:ScanBillableRateZar"];
            if (!string.IsNullOrWhiteSpace(envRate) && decimal.TryParse(envRate.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal parsedRate) && parsedRate >= decimal.Zero)
            {
                return parsedRate;
            }
            return 1.50m;
        }

        /// <summary>
        /// Errors from either query are absorbed and leave the defaults in place: no account number
        /// and AI enabled. Even an unresolved result is cached for five minutes, so a lookup that
        /// failed is repeated only after expiry.
        /// </summary>
        private async Task<CachedCentralAccount> ResolveCentralCustomerAccountAsync(string companyDb)
        {
            // A blank or null argument falls back to the factory's default database, and the
            // trimmed name also serves as the cache key.
            string targetDb = !string.IsNullOrWhiteSpace(companyDb) ? companyDb.Trim() : _dbConnectionFactory.DatabaseName;

            // Expired entries are not removed here; they are overwritten at the end by the fresh
            // lookup.
            if (CentralAccountCache.TryGetValue(targetDb, out var cached) && cached.ExpiresAtUtc > DateTime.UtcNow)
            {
                return cached;
            }

            int? accountNo = null;
            string? companyName = null;
            bool doGemini = true;

            // First, grab the local company name
            try
            {
                using var tenantConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);
                // Takes the company with the lowest code. If the query fails or returns blank,
                // companyName stays null and the central query receives an empty string, which
                // switches off its name-based conditions.
                companyName = await tenantConn.ExecuteScalarAsync<string>("SELECT COMPANYNAME FROM companyinfo ORDER BY COMPANYCODE ASC LIMIT 1;");
                if (!string.IsNullOrWhiteSpace(companyName))
                {
                    companyName = companyName.Trim();
                }
            }
            catch { }

            try
            {
                // Strips every case-insensitive occurrence of "demo", so "shopdemo_db" becomes
                // "shop_db" and can match the non-demo row.
                string cleanDbName = targetDb.Replace("demo", "", StringComparison.OrdinalIgnoreCase);
                using var centralConn = _dbConnectionFactory.CreateCentralStdbConnection();
                // A row matches on the exact database name, the demo-stripped name, the target
                // containing the configured database minus "_db", or an account name equal to the
                // company name or, if at least four characters, contained in it. Rows are ranked
                // by exact database match, then stripped match, then exact name match, then
                // longest account name, and only the top row is used.
                var customer = await centralConn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        d.customeraccount AS AccountNo,
                        c.accountname AS AccountName,
                        COALESCE(cc.dogeminiprocess, 'Y') AS DoGeminiProcess
                    FROM dbserverconfig d
                    LEFT JOIN customers c ON d.customeraccount = c.accountno
                    LEFT JOIN customerconfig cc ON d.customeraccount = cc.accountno
                    WHERE LOWER(TRIM(COALESCE(d.`database`, ''))) = LOWER(@TargetDb)
                       OR LOWER(TRIM(COALESCE(d.databasename, ''))) = LOWER(@TargetDb)
                       OR LOWER(TRIM(COALESCE(d.`database`, ''))) = LOWER(@CleanDb)
                       OR LOWER(TRIM(COALESCE(d.databasename, ''))) = LOWER(@CleanDb)
                       OR (
                            TRIM(COALESCE(d.`database`, '')) != ''
                            AND LOWER(@TargetDb) LIKE CONCAT('%', LOWER(REPLACE(TRIM(d.`database`), '_db', '')), '%')
                          )
                       OR (
                            @CompanyName != ''
                            AND (
                                 LOWER(TRIM(c.accountname)) = LOWER(@CompanyName)
                                 OR (CHAR_LENGTH(TRIM(c.accountname)) >= 4 AND LOWER(@CompanyName) LIKE CONCAT('%', LOWER(TRIM(c.accountname)), '%'))
                            )
                          )
                    ORDER BY (LOWER(TRIM(COALESCE(d.`database`, ''))) = LOWER(@TargetDb) OR LOWER(TRIM(COALESCE(d.databasename, ''))) = LOWER(@TargetDb)) DESC,
                             (LOWER(TRIM(COALESCE(d.`database`, ''))) = LOWER(@CleanDb) OR LOWER(TRIM(COALESCE(d.databasename, ''))) = LOWER(@CleanDb)) DESC,
                             (LOWER(TRIM(c.accountname)) = LOWER(@CompanyName)) DESC,
                             CHAR_LENGTH(TRIM(c.accountname)) DESC
                    LIMIT 1;",
                    new { TargetDb = targetDb, CleanDb = cleanDbName, CompanyName = companyName ?? string.Empty });

                if (customer != null)
                {
                    if (customer.AccountNo != null)
                    {
                        // AccountNo arrives as a dynamic value, so Convert accepts whichever
                        // numeric type the driver returns.
                        accountNo = Convert.ToInt32(customer.AccountNo);
                    }
                    string? accountName = customer.AccountName?.ToString();
                    if (!string.IsNullOrWhiteSpace(accountName))
                    {
                        companyName = accountName.Trim();
                    }
                    string? dgpVal = customer.DoGeminiProcess?.ToString();
                    // A missing customerconfig row is coalesced to 'Y' in SQL, so only an explicit
                    // value other than Y turns AI processing off.
                    doGemini = string.Equals(dgpVal?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not query central stdbserver on db.talnomex.co.za for {CompanyDb}. Defaulting master AI license to enabled.", targetDb);
            }

            // Fallback mapping for common master demos if central lookup fails
            if (!accountNo.HasValue)
            {
                // Runs only when no account number was found. Fixed substrings of the database or
                // company name map to fixed account numbers; otherwise the account stays null.
                if (targetDb.Contains("talnomex", StringComparison.OrdinalIgnoreCase) ||
                    targetDb.Contains("solutions_erp", StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(companyName) && companyName.Contains("talnomex", StringComparison.OrdinalIgnoreCase)))
                {
                    accountNo = 17;
                }
                else if (targetDb.Contains("zalvetra", StringComparison.OrdinalIgnoreCase))
                {
                    accountNo = 15;
                }
            }

            // The company name falls back to the database name, so callers get a label even when
            // no name was found.
            var resolved = new CachedCentralAccount
            {
                AccountNo = accountNo,
                CompanyName = string.IsNullOrWhiteSpace(companyName) ? targetDb : companyName,
                DoGeminiProcess = doGemini,
                ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5)
            };

            CentralAccountCache[targetDb] = resolved;
            return resolved;
        }

        /// <summary>
        /// Uses the cached resolution, so a changed flag in the central database can take up to
        /// five minutes to take effect.
        /// </summary>
        public async Task<bool> IsAiScanningEnabledForCompanyAsync(string companyDb)
        {
            var account = await ResolveCentralCustomerAccountAsync(companyDb);
            return account.DoGeminiProcess;
        }
    }
}
