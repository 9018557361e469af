/*
 * Serves a preview of washbay onboarding orders for a POST request, using a service taken from the
 * request's scoped container. The map path and PDF directory are resolved first, so a dry run can
 * return them without building anything. A real run hands the request fields to the service's
 * build step and copies its result into a snake_case JSON object. Build failures become status
 * codes by exception type, with a missing file reported as 404.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyOrderIntakeController : ControllerBase
{
    [HttpPost("washbay-onboarding/preview")]
    public async Task<IActionResult> PreviewWashbayOnboarding([FromBody] WashbayOnboardingPreviewRequestDto request)
    {
        // A missing body binds to null here and is rejected before any service is resolved.
        if (request is null)
        {
            return BadRequest(new { detail = "Request body is required." });
        }

        IWashbayOnboardingOrdersService wb =
            HttpContext.RequestServices.GetRequiredService<IWashbayOnboardingOrdersService>();

        string map = wb.ResolveMapPath();
        string pdfDir = wb.ResolveOutboundPdfDir();
        // The dry-run payload uses the same keys as the real one, filled with zero, null or false,
        // so clients can read both responses the same way.
        if (request.DryRun)
        {
            object dryPayload = new
            {
                data_source = "unset",
                order_count = 0,
                pdf_filename = (string?)null,
                suggested_kwh = 0,
                window_from = (string?)null,
                window_to = (string?)null,
                invoice_message = "No email sent: dry run",
                source_artifacts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["leads_map"] = map,
                    ["outbound_pdf_dir"] = pdfDir
                },
                full_soc = false
            };
            return Ok(dryPayload);
        }

        try
        {
            // DryRun is always false at this point. An OrderIds list that is empty or absent is
            // passed as null rather than as an empty array.
            WashbayOnboardingOrdersResult built = await wb.BuildAsync(
                    request.DryRun,
                    request.FromDate,
                    request.MeterId,
                    request.VoorkeurPpmKwh,
                    request.IncludeIncomplete,
                    request.OrderIds is { Count: > 0 } ? request.OrderIds.ToArray() : null)
                .ConfigureAwait(false);

            object okPayload = new
            {
                data_source = built.DataSource,
                order_count = built.OrderCount,
                pdf_filename = built.PdfFilename,
                suggested_kwh = built.SuggestedKwh,
                window_from = built.WindowFrom,
                window_to = built.WindowTo,
                invoice_message = built.InvoiceMessage,
                source_artifacts = built.SourceArtifacts,
                full_soc = built.FullSoc
            };

            return Ok(okPayload);
        }
        catch (InvalidOperationException ex)
        {
            return StatusCode(500, new { detail = ex.Message });
        }
        catch (FileNotFoundException ex)
        {
            // When the exception carries no file name, the map path is reported instead.
            string missingPath = ex.FileName ?? map;
            return NotFound(new
            {
                detail = $"Could not find expected onboarding artifact at: {missingPath}",
                missing_path = missingPath
            });
        }
        catch (JsonException)
        {
            return StatusCode(500, new
            {
                detail = "Could not parse onboarding artifact JSON. Check charge-station-leads-map.json and charge-meta-leads.json.",
                artifact_path = map
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { detail = ex.Message });
        }
    }
}
