/*
 * Serves company-level endpoints: a POST alias for updating company info, AI ingestion settings
 * with optional monthly scan usage, the company logo, lookup lists for FinLink systems and sites,
 * site creation and deletion, and a helper that merges ingestion settings. The settings endpoint
 * goes through the Gemini service using the tenant database name. The other endpoints open their
 * own connection from the shared connection factory and query it with Dapper. Site create and
 * delete write an audit entry after the database change succeeds. Most failures become a 500
 * carrying the exception message, but logo errors fall through to a 404.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CompanyInfoController : ControllerBase
    {
        /// <summary>
        /// A POST to the controller's base route just forwards to UpdateCompanyInfo, so its
        /// validation and response are whatever that method produces.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UpdateCompanyInfoPost([FromBody] CompanyInfo request)
        {
            return await UpdateCompanyInfo(request);
        }

        [HttpGet("ai-ingestion-settings")]
        public async Task<IActionResult> GetAiIngestionSettings([FromQuery] bool includeUsage = false, [FromQuery] string? month = null)
        {
            try
            {
                // The tenant database name from the connection factory is the only key passed to
                // both service calls.
                var companyDb = _dbConnectionFactory.DatabaseName;
                var settings = await _geminiService.GetCompanyAiSettingsAsync(companyDb);

                AiScanMonthlyUsageDto? usage = null;
                // Usage is fetched only when asked for; otherwise monthlyUsage is sent as null.
                // The month string is passed through unchanged, so its format and default are left
                // to the service.
                if (includeUsage)
                {
                    usage = await _geminiService.GetMonthlyScanUsageAsync(companyDb, month);
                }

                return Ok(new
                {
                    companyDb = settings.CompanyDb,
                    accountNo = settings.AccountNo,
                    companyName = settings.CompanyName,
                    masterAiEnabled = settings.MasterAiEnabled,
                    loadsFromDriver = settings.LoadsFromDriver,
                    loadsFromScanOrUpload = settings.LoadsFromScanOrUpload,
                    loadsFromSubContractor = settings.LoadsFromSubContractor,
                    supplierInvoicesFromJobcards = settings.SupplierInvoicesFromJobcards,
                    supplierInvoicesMisc = settings.SupplierInvoicesMisc,
                    // AI Scan Quota & Monthly Usage Stats (exposed conditionally)
                    monthlyUsage = usage
                });
            }
            catch (Exception ex)
            {
                // A failure in either service call ends up here as a 500 with the exception
                // message.
                return StatusCode(500, new { message = "Error loading AI Ingestion settings", error = ex.Message });
            }
        }

        [HttpGet("logo")]
        public async Task<IActionResult> GetCompanyLogo()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The first query skips rows whose logo is NULL or empty, so a table whose first
                // row lacks a logo can still return one from a later row.
                var logoBytes = await connection.QueryFirstOrDefaultAsync<byte[]>(
                    "SELECT logo FROM companyinfo WHERE logo IS NOT NULL AND LENGTH(logo) > 0 LIMIT 1"
                );

                if (logoBytes == null || logoBytes.Length == 0)
                {
                    // This unfiltered read runs only when the first query found nothing. A null or
                    // empty result still leads to the 404 at the end.
                    logoBytes = await connection.QueryFirstOrDefaultAsync<byte[]>(
                        "SELECT logo FROM companyinfo LIMIT 1"
                    );
                }

                if (logoBytes != null && logoBytes.Length > 0)
                {
                    // JPEG is the fallback for any blob that matches none of the signatures below,
                    // including blobs shorter than four bytes.
                    var contentType = "image/jpeg";
                    if (logoBytes.Length >= 4)
                    {
                        // Only the leading bytes are compared. For example, a blob starting 0x89
                        // 0x50 0x4E 0x47 is served as PNG, and one starting 0x42 0x4D as BMP. The
                        // SVG branch accepts either of two second bytes after 0x3C.
                        if (logoBytes[0] == 0x89 && logoBytes[1] == 0x50 && logoBytes[2] == 0x4E && logoBytes[3] == 0x47)
                            contentType = "image/png";
                        else if (logoBytes[0] == 0x47 && logoBytes[1] == 0x49 && logoBytes[2] == 0x46)
                            contentType = "image/gif";
                        else if (logoBytes[0] == 0x42 && logoBytes[1] == 0x4D)
                            contentType = "image/bmp";
                        else if (logoBytes[0] == 0x3C && (logoBytes[1] == 0x3F || logoBytes[1] == 0x73))
                            contentType = "image/svg+xml";
                    }

                    // Clients may cache the image for an hour, so a replaced logo can take up to
                    // that long to show.
                    Response.Headers["Cache-Control"] = "public, max-age=3600";
                    // nosniff tells the browser to use the content type chosen above instead of
                    // guessing its own.
                    Response.Headers["X-Content-Type-Options"] = "nosniff";
                    // The policy blocks every resource except inline styles and sandboxes the
                    // response when it is opened as a document, which matters for SVG content.
                    Response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'; sandbox";

                    return File(logoBytes, contentType);
                }
            }
            catch (Exception ex)
            {
                // The error is written only to the console and then falls through to the 404, so a
                // database failure looks the same to the client as a missing logo.
                Console.WriteLine("[WARNING] Error reading logo in CompanyInfoController: " + ex.Message);
            }

            return NotFound(new { message = "No company logo found in companyinfo" });
        }

        // FinLink systems lookup: surfaces whatever rows exist in the tenant's
        // `finlinksystem` table.
        [HttpGet("finlink-systems")]
        public async Task<IActionResult> GetFinLinkSystems()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // Rows are returned as Dapper's untyped rows, so the response carries the selected
                // column names and values with no model in between.
                var rows = await connection.QueryAsync<object>(
                    "SELECT FINNO, FINNAME, FINACTIVE FROM finlinksystem ORDER BY FINNO ASC");
                return Ok(rows);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = ex.Message });
            }
        }

        /// <summary>
        /// Lists the legacy `sites` table (`sites.CODE`, `DESCRIPTION`, `SUSPENDED`).
        /// </summary>
        [HttpGet("sites")]
        public async Task<IActionResult> GetSites()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                // COALESCE turns a NULL SUSPENDED into 'N', so every row carries a value. The
                // aliases set the keys the client receives.
                var rows = await connection.QueryAsync<object>(
                    "SELECT CODE AS Code, DESCRIPTION AS Description, COALESCE(SUSPENDED, 'N') AS Suspended " +
                    "FROM sites ORDER BY CODE ASC");
                return Ok(rows);
            }
            catch (Exception ex)
            {
                return StatusCode(
                    500,
                    new { message = "Failed to load sites", error = ex.Message });
            }
        }

        /// <summary>
        /// Inserts a new row in legacy `sites`. `CODE` is INT AUTO_INCREMENT — clients do not send it on insert,
        /// and we never use MAX(CODE)+1 (avoids duplicate primary key if the app is behind legacy VB6 inserts).
        /// Optional duplicate-name check: matches desktop wizard warning but under concurrent users duplicate
        /// descriptions can still occur until those users refresh.
        /// </summary>
        [HttpPost("sites")]
        public async Task<IActionResult> CreateSite([FromBody] SiteSaveDto request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Description))
                return BadRequest(new { message = "Site description / name is required." });

            var desc = request.Description.Trim();
            // Longer names are cut silently. For example, a 60-character description keeps its
            // first 50 characters.
            if (desc.Length > 50)
                desc = desc.Substring(0, 50);

            // Only "Y" in any case, after trimming, is stored as "Y". Null, blank or any other
            // text becomes "N".
            var suspended = string.Equals(request.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase)
                ? "Y"
                : "N";

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // The match ignores case and surrounding spaces and uses the already-truncated
                // name. For example, " main yard " matches a stored "MAIN YARD".
                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT CODE, DESCRIPTION FROM sites WHERE UPPER(TRIM(DESCRIPTION)) = UPPER(TRIM(@Description)) LIMIT 1",
                    new { Description = desc });

                if (existing != null)
                    return BadRequest(new
                    {
                        message =
                            $"Site '{desc}' already exists (Code #{existing.CODE}).",
                    });

                // The INSERT and LAST_INSERT_ID run as one command on the same connection, so the
                // returned code is the auto-increment value of this insert.
                var newCode = await connection.ExecuteScalarAsync<int>(
                    "INSERT INTO sites (DESCRIPTION, SUSPENDED) VALUES (@Description, @Suspended); SELECT LAST_INSERT_ID();",
                    new { Description = desc, Suspended = suspended });

                // The audit runs after the insert. If it throws, the site stays created but the
                // client receives a 500.
                await _auditService.LogAsync(
                    "Site",
                    newCode.ToString(),
                    "CREATE",
                    HttpContext,
                    null,
                    new { CODE = newCode, DESCRIPTION = desc, SUSPENDED = suspended },
                    details: $"Created site '{desc}' (Code #{newCode})");

                // The keys are uppercase to match the column names, unlike the aliased keys that
                // GetSites returns.
                return Ok(new { CODE = newCode, DESCRIPTION = desc, SUSPENDED = suspended });
            }
            catch (Exception ex)
            {
                return StatusCode(
                    500,
                    new { message = "Failed to create site: " + ex.Message });
            }
        }

        /// <summary>
        /// The int constraint means a non-numeric code does not match this route at all.
        /// </summary>
        [HttpDelete("sites/{code:int}")]
        public async Task<IActionResult> DeleteSite(int code)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // The row is read first so that a missing code gives a 404 rather than a silent
                // no-op, and so the audit can record the values as they were before deletion.
                var preChange = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT CODE, DESCRIPTION, COALESCE(SUSPENDED, 'N') AS SUSPENDED FROM sites WHERE CODE = @Code LIMIT 1",
                    new { Code = code });

                if (preChange == null)
                    return NotFound(new { message = $"Site #{code} not found." });

                await connection.ExecuteAsync(
                    "DELETE FROM sites WHERE CODE = @Code",
                    new { Code = code });

                // The audit runs after the delete. If it throws, the row is already gone but the
                // client receives a 500.
                await _auditService.LogAsync(
                    entityName: "Site",
                    entityId: code.ToString(),
                    action: "DELETE",
                    httpContext: HttpContext,
                    preChangeValues: preChange,
                    details: $"Deleted site #{code} ('{preChange.DESCRIPTION}')");

                return Ok(new { success = true, message = $"Site #{code} deleted." });
            }
            catch (Exception ex)
            {
                return StatusCode(
                    500,
                    new { message = "Failed to delete site: " + ex.Message });
            }
        }

        /// <summary>
        /// Request-wins merge for AI ingestion settings.
        /// </summary>
        internal static (string Enabled, int Interval) MergeIngestionConfig(
            string? reqEnabled,
            int? reqInterval,
            string exEnabled,
            int? exInterval)
        {
            // A non-blank request value wins: "y" becomes "Y" and any other text becomes "N". A
            // blank or null request falls back to the existing value, where anything other than an
            // exact "Y" becomes "N".
            var enabled = !string.IsNullOrWhiteSpace(reqEnabled)
                ? (reqEnabled.Trim().ToUpperInvariant() == "Y" ? "Y" : "N")
                : (exEnabled == "Y" ? "Y" : "N");

            // Request first, then existing, then 15. For example, request null with existing 30
            // gives 30, and both null gives 15. A result of 0 or below is raised to 1.
            var interval = reqInterval ?? exInterval ?? 15;
            if (interval < 1) interval = 1;
            return (enabled, interval);
        }
    }
}
