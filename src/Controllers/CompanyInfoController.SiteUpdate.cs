/*
 * Updates one site's name and suspended flag. It normalises the input first, then uses a single
 * connection from _dbConnectionFactory to confirm the site exists, reject a name held by another
 * site, write the row and pass before and after values to _auditService. Failures return 400, 404
 * or 500 with a message object.
 */
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.DTOs;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CompanyInfoController : ControllerBase
    {
        /// <summary>
        /// PUT /api/CompanyInfo/site/{code} (and sites/{code}) — Update an existing site's name and suspended
        /// status. The site code (PK) is immutable, so it comes from the route.
        /// Suspended is normalised to "Y" or "N".
        /// </summary>
        [HttpPut("site/{code}")]
        [HttpPut("sites/{code:int}")]
        public async Task<IActionResult> UpdateSite(int code, SiteSaveDto request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Description))
                return BadRequest(new { message = "Site description / name is required." });

            // The name is trimmed and then cut to 50 characters, so a 60-character name keeps its
            // first 50. The duplicate check and the stored value both use this shortened form.
            var description = request.Description.Trim();
            if (description.Length > 50)
                description = description.Substring(0, 50);

            // Only "Y" in any case, with surrounding spaces ignored, gives "Y". A null, empty or
            // other value such as "yes" gives "N".
            var suspended = string.Equals(request.Suspended?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Confirm the site exists + capture the pre-change values for the audit trail.
                var existing = await connection.QueryFirstOrDefaultAsync(
                    "SELECT CODE, DESCRIPTION, COALESCE(SUSPENDED, 'N') AS SUSPENDED FROM sites WHERE CODE = @Code LIMIT 1",
                    new { Code = code });
                // A missing site returns 404 before the duplicate check runs. The row read here is
                // the pre-change snapshot handed to the audit log.
                if (existing == null)
                    return NotFound(new { message = $"Site #{code} not found." });

                // Guard against duplicates: a different site code already using the new name (MySQL: LIMIT).
                var duplicate = await connection.QueryFirstOrDefaultAsync(
                    "SELECT CODE, DESCRIPTION FROM sites WHERE UPPER(TRIM(DESCRIPTION)) = UPPER(TRIM(@Description)) AND CODE != @Code LIMIT 1",
                    new { Description = description, Code = code });
                // Names are compared trimmed and upper-cased, so " north " clashes with "North".
                // The site's own code is excluded, so saving its current name again is allowed.
                if (duplicate != null)
                    return BadRequest(new { message = $"Another site named '{description}' already exists (Code #{duplicate.CODE})." });

                await connection.ExecuteAsync(
                    "UPDATE sites SET DESCRIPTION = @Description, SUSPENDED = @Suspended WHERE CODE = @Code",
                    new { Description = description, Suspended = suspended, Code = code });

                // Logging happens after the UPDATE. If it throws, the row stays changed but the
                // caller gets a 500.
                await _auditService.LogAsync(entityName: "Site", entityId: code.ToString(), action: "UPDATE", httpContext: HttpContext,
                    preChangeValues: existing,
                    postChangeValues: new { Code = code, Description = description, Suspended = suspended },
                    details: $"Updated site #{code} to '{description}' (Suspended: {suspended})");

                return Ok(new { code, description, suspended });
            }
            catch (Exception ex)
            {
                // The exception text is returned to the caller inside the message.
                return StatusCode(500, new { message = "Failed to update site: " + ex.Message });
            }
        }
    }
}
