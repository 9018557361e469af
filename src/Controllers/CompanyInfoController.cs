/*
 * Serves the company settings record over GET, reading the companyinfo row for the requested code,
 * else any row, else inserting a minimal row. The result is always a CompanyInfo object, built in
 * memory if the insert cannot be read back. The logo bytes are returned as a data URI, and secret
 * columns are replaced before the object leaves the server. The static helpers merge incoming
 * values with stored ones: blank input keeps the stored value, and the mask string stands for an
 * unchanged secret.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.DTOs;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class CompanyInfoController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        private readonly IGeminiDocumentExtractionService _geminiService;

        public CompanyInfoController(DbConnectionFactory dbConnectionFactory, IAuditService auditService, IGeminiDocumentExtractionService geminiService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _geminiService = geminiService;
        }

        /// <summary>
        /// A non-blank incoming value wins, and anything other than a trimmed, case-insensitive "Y"
        /// becomes "N": " y " gives "Y", "yes" gives "N". Only when both values are blank is
        /// defaultVal returned, and it is not normalised.
        /// </summary>
        private static string ResolveFlagWithFallback(string? incoming, string? existingValue, string defaultVal = "N")
        {
            if (!string.IsNullOrWhiteSpace(incoming))
            {
                return incoming.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
            }
            if (!string.IsNullOrWhiteSpace(existingValue))
            {
                return existingValue.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
            }
            return defaultVal;
        }

        /// <summary>
        /// The tfn pull rules for one source: trimmed "Y" enables, blank keeps the stored state, and
        /// the interval defaults to 15 minutes with a minimum of 1.
        /// </summary>
        private static (string Enabled, int IntervalMinutes) ResolvePullConfig(string? incomingEnabled, int? incomingInterval, string? existingEnabled, int? existingInterval)
        {
            // The stored value is compared exactly, without trimming or case folding, so a stored
            // "y" yields "N".
            var enabled = !string.IsNullOrWhiteSpace(incomingEnabled)
                ? (incomingEnabled.Trim().ToUpperInvariant() == "Y" ? "Y" : "N")
                : (existingEnabled == "Y" ? "Y" : "N");
            // Incoming interval beats stored, then 15. A stored 0 or a negative value is clamped
            // to 1.
            var interval = incomingInterval ?? existingInterval ?? 15;
            if (interval < 1) interval = 1;
            return (enabled, interval);
        }

        private static string MaskSecret(string? value)
        {
            // Any non-blank secret becomes the same fixed eight asterisks, so its length is not
            // exposed. An empty result shows the client that nothing is set.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : "********";
        }

        private static string ResolveSecret(string? incoming, string? existingValue)
        {
            var incomingTrimmed = incoming?.Trim() ?? string.Empty;
            // If the client sends back the mask from GetCompanyInfo, or sends blank, the stored
            // secret is kept. Otherwise the untrimmed incoming value is stored.
            if (string.IsNullOrWhiteSpace(incomingTrimmed) || incomingTrimmed == "********")
            {
                return existingValue ?? string.Empty;
            }
            return incoming!;
        }

        [HttpGet]
        public async Task<IActionResult> GetCompanyInfo([FromQuery] int companyCode = 1)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var sql = "SELECT * FROM companyinfo WHERE COMPANYCODE = @CompanyCode LIMIT 1";
                var company = await connection.QueryFirstOrDefaultAsync<CompanyInfo>(sql, new { CompanyCode = companyCode });

                if (company == null)
                {
                    // An unknown code falls back to whichever row the database returns first.
                    var sqlFallback = "SELECT * FROM companyinfo LIMIT 1";
                    company = await connection.QueryFirstOrDefaultAsync<CompanyInfo>(sqlFallback);
                }

                if (company == null)
                {
                    // A code of zero or below seeds the row as code 1.
                    var seedCode = companyCode > 0 ? companyCode : 1;
                    try
                    {
                        // INSERT IGNORE skips a row whose key already exists. Any failure in the
                        // insert or re-read is swallowed by the empty catch, so the fallback below
                        // still applies.
                        await connection.ExecuteAsync(
                            "INSERT IGNORE INTO companyinfo (COMPANYCODE, COMPANYNAME, showlogo, USEDIFFCOMP) VALUES (@CompanyCode, '', 'Y', 'N')",
                            new { CompanyCode = seedCode });
                        company = await connection.QueryFirstOrDefaultAsync<CompanyInfo>(
                            "SELECT * FROM companyinfo WHERE COMPANYCODE = @CompanyCode LIMIT 1",
                            new { CompanyCode = seedCode });
                    }
                    catch { }

                    if (company == null)
                    {
                        // This object exists only in memory and is not persisted.
                        company = new CompanyInfo { COMPANYCODE = seedCode };
                    }
                }

                if (company.logo != null && company.logo.Length > 0)
                {
                    var base64 = Convert.ToBase64String(company.logo);
                    // Bytes starting FF D8 are labelled JPEG; every other logo is labelled PNG.
                    var mimeType = company.logo.Length >= 2 && company.logo[0] == 0xFF && company.logo[1] == 0xD8
                        ? "image/jpeg" : "image/png";
                    company.LogoBase64 = $"data:{mimeType};base64,{base64}";
                }

                // Mask secrets before returning
                company.WEBSERVERDBPASS = MaskSecret(company.WEBSERVERDBPASS);
                company.apipassword = MaskSecret(company.apipassword);
                company.apikey = MaskSecret(company.apikey);
                company.smsdieselpassword = MaskSecret(company.smsdieselpassword);
                company.whatsapp_api_token = MaskSecret(company.whatsapp_api_token);
                company.MAILSERVERPASS = MaskSecret(company.MAILSERVERPASS);
                company.ftppassword = MaskSecret(company.ftppassword);

                // Masking changes only this returned object, not the stored row.
                return Ok(company);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error retrieving companyinfo record", error = ex.Message });
            }
        }
    }
}
