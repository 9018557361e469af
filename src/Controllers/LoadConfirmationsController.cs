/*
 * Serves load confirmation documents for consignments over HTTP, reachable under both the
 * controller-name route and the shorter loadcons route: one HTML render, a combined batch render,
 * and a PDF download. Both render paths follow the same order on one database connection. They
 * fetch the consignment's full data, resolve a layout template from the optional override and the
 * company's load confirmation type, then either fill in the template's custom HTML or build the
 * default executive HTML from its layout config. The PDF path instead picks between two PDF
 * services, depending on whether a builder layout is saved. Unexpected errors are logged and
 * returned as 500 responses carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Route("api/loadcons")]
    public partial class LoadConfirmationsController : ControllerBase
    {
        /// <summary>
        /// Opens one connection per request; every lookup within that request shares it.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        private readonly IQrCodeService _qrCodeService;
        private readonly ILoadconPdfService _loadconPdfService;
        private readonly IDocumentPdfService _documentPdfService;
        private readonly ILogger<LoadConfirmationsController> _logger;

        public LoadConfirmationsController(
            DbConnectionFactory dbConnectionFactory,
            IAuditService auditService,
            IQrCodeService qrCodeService,
            ILoadconPdfService loadconPdfService,
            IDocumentPdfService documentPdfService,
            ILogger<LoadConfirmationsController> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _qrCodeService = qrCodeService;
            _loadconPdfService = loadconPdfService;
            _documentPdfService = documentPdfService;
            _logger = logger;
        }

        /// <summary>
        /// N2 always gives exactly two decimal places, so 1234.5 becomes "R " followed by 1234.50,
        /// using the group separator defined by SpaceGroupedFormat.
        /// </summary>
        private static string FormatCurrency(decimal val) => "R " + val.ToString("N2", SpaceGroupedFormat);

        private static string FormatNumber(decimal val)
        {
            // A zero remainder from % 1 means there is no fractional part, so 5m and 5.00m both
            // print as "5". A value such as 5.25m falls through to two-decimal formatting.
            if (val % 1 == 0)
                return ((int)val).ToString();
            return val.ToString("N2", SpaceGroupedFormat);
        }

        /// <summary>
        /// Render the load confirmation HTML for a specific consignment.
        /// </summary>
        [HttpGet("{id:int}/render")]
        public async Task<IActionResult> RenderLoadConfirmation(
            int id,
            [FromQuery] string? templateOverride = null)
        {
            try
            {
                // The using declaration disposes the connection when the try block exits, after
                // all awaited lookups have finished with it.
                using var conn = _dbConnectionFactory.CreateConnection();

                // 1. Fetch consignment data
                var data = await FetchLoadconFullDataAsync(conn, id);

                // A null result means no consignment matched the id, so the request returns 404
                // before any template work is done.
                if (data == null)
                    return NotFound(new { error = $"Load confirmation consignment #{id} was not found." });

                // 2. Resolve the layout template
                var resolvedTpl = await ResolveLoadconTemplateAsync(conn, templateOverride, data.CompanyLoadconType);
                // These are unpacked from the resolved template so the response can report which
                // template was used and where it came from.
                var templateName = resolvedTpl.TemplateName;
                var customTemplateHtml = resolvedTpl.TemplateHtml;
                var templateSource = resolvedTpl.TemplateSource;
                var layoutConfigJson = resolvedTpl.LayoutConfigJson;
                var resolvedTplId = resolvedTpl.TemplateId;

                // 3. Merge into default template or custom template
                string renderedHtml;
                // Non-blank custom HTML takes priority; only when it is null or whitespace does
                // the default layout render, shaped by layoutConfigJson.
                if (!string.IsNullOrWhiteSpace(customTemplateHtml))
                {
                    renderedHtml = HydrateCustomTemplate(customTemplateHtml, data);
                }
                else
                {
                    renderedHtml = RenderDefaultExecutiveHtml(data, layoutConfigJson);
                }

                // These lookups run after rendering and only feed the email fields of the
                // response. In the defaults block, non-blank defaultToEmails replace
                // data.ClientEmail as the suggested recipient.
                var (clientEmailContacts, defaultToEmails, defaultCcEmails) = await LoadClientAddressBookForLoadconAsync(conn, data.ClientCode, data.ClientEmail);
                var (staffEmail, staffName) = await ResolveLoggedInStaffUserForLoadconAsync(conn);

                // 4. Return JSON response with rendered HTML
                return Ok(new
                {
                    success = true,
                    loadconNo = id,
                    clientCode = data.ClientCode,
                    companyName = data.CompanyName,
                    formattedDocNo = data.FormattedDocNo,
                    templateName = templateName,
                    templateSource = templateSource,
                    templateId = resolvedTplId,
                    layoutConfigJson = layoutConfigJson,
                    renderedHtml = renderedHtml,
                    clientEmailContacts = clientEmailContacts,
                    defaultToEmails = defaultToEmails,
                    defaultCcEmails = defaultCcEmails,
                    staffEmail = staffEmail,
                    staffName = staffName,
                    defaults = new
                    {
                        clientEmail = !string.IsNullOrWhiteSpace(defaultToEmails) ? defaultToEmails : data.ClientEmail,
                        clientEmailCc = defaultCcEmails,
                        clientName = data.ClientName,
                        subcontractorEmail = data.SubcontractorEmail,
                        subcontractorName = data.SubcontractorName,
                        companyEmail = data.CompanyEmail,
                        controller = data.Controller
                    },
                    salvageRow = new
                    {
                        vehicleReg = data.VehicleReg,
                        fleetNo = data.FleetNo,
                        driverName = data.DriverName,
                        loadingPoint = data.LoadingPoint,
                        offloadingPoint = data.OffloadingPoint,
                        commodity = data.Commodity,
                        tons = data.Tons,
                        rate = data.Rate,
                        totalExcl = data.TotalExcl
                    }
                });
            }
            catch (Exception ex)
            {
                // Structured logging keeps the id as a separate property; the client still
                // receives the raw exception message.
                _logger.LogError(ex, "Error rendering load confirmation #{Id}", id);
                return StatusCode(500, new { error = $"Error rendering load confirmation: {ex.Message}" });
            }
        }

        /// <summary>
        /// Batch render multiple consignment items in a single combined HTML document separated by page breaks.
        /// </summary>
        [HttpPost("batch-render")]
        public async Task<IActionResult> BatchRender([FromBody] BatchRenderRequest request)
        {
            // Null or empty input is rejected before a connection is opened.
            if (request == null || request.LoadconNos == null || request.LoadconNos.Count == 0)
                return BadRequest(new { error = "No load confirmation IDs provided." });

            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                var sb = new StringBuilder();
                var summaries = new List<object>();

                // Distinct stops a repeated id from being rendered twice. For example, [7, 3, 7]
                // yields documents for 7 and 3 only.
                foreach (var id in request.LoadconNos.Distinct())
                {
                    var data = await FetchLoadconFullDataAsync(conn, id);
                    // Ids with no consignment are skipped without error. The response count can
                    // therefore be lower than the number of ids sent, and it can be zero with
                    // success still true.
                    if (data != null)
                    {
                        // The template is resolved per item because each consignment's company
                        // type can differ, while the same override applies to every item.
                        var resolvedTpl = await ResolveLoadconTemplateAsync(conn, request.TemplateOverride, data.CompanyLoadconType);
                        var customTemplateHtml = resolvedTpl.TemplateHtml;
                        var layoutConfigJson = resolvedTpl.LayoutConfigJson;

                        var renderedHtml = !string.IsNullOrWhiteSpace(customTemplateHtml)
                            ? HydrateCustomTemplate(customTemplateHtml, data)
                            : RenderDefaultExecutiveHtml(data, layoutConfigJson);

                        // The builder is empty only before the first document, so a break is added
                        // between documents but never before the first one.
                        if (sb.Length > 0)
                        {
                            // Page break between consignments in batch printing
                            sb.Append("<div style='page-break-after: always; height: 0; margin: 0; padding: 0;'></div>");
                        }
                        sb.Append(renderedHtml);
                        // Summaries are appended in the same order as the HTML pages, so item n
                        // describes page n.
                        summaries.Add(new
                        {
                            loadconNo = id,
                            docNo = data.FormattedDocNo,
                            clientName = data.ClientName,
                            vehicleReg = data.VehicleReg,
                            tons = data.Tons
                        });
                    }
                }

                return Ok(new
                {
                    success = true,
                    count = summaries.Count,
                    html = sb.ToString(),
                    items = summaries
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error batch rendering load confirmations");
                return StatusCode(500, new { error = $"Error batch rendering load confirmations: {ex.Message}" });
            }
        }

        /// <summary>
        /// Load confirmation PDF download endpoint.
        /// </summary>
        [HttpGet("{id:int}/pdf")]
        public async Task<IActionResult> DownloadLoadconPdf(
            int id,
            [FromQuery] string? templateOverride = null,
            [FromQuery] int? templateId = null)
        {
            try
            {
                byte[] pdfBytes;
                // Use the builder layout when one is saved for this template choice
                bool hasBuilderLayout = await _documentPdfService.HasSavedLayoutConfigAsync("LOADCON", templateId, templateOverride);
                
                // When a layout is saved for LOADCON under this template id or override, the
                // document service renders with it and passes no override config. Otherwise the
                // dedicated service renders by id alone, and templateId and templateOverride have
                // no effect.
                if (hasBuilderLayout)
                {
                    pdfBytes = await _documentPdfService.GenerateLoadconPdfAsync(id, overrideConfig: null, templateId: templateId, templateOverride: templateOverride);
                }
                else
                {
                    pdfBytes = await _loadconPdfService.GenerateLoadconPdfAsync(id);
                }
                
                // The download filename is built from the id, for example LoadConfirmation_42.pdf.
                return File(pdfBytes, "application/pdf", $"LoadConfirmation_{id}.pdf");
            }
            catch (KeyNotFoundException kex)
            {
                // This catch comes before the general one, so a missing load confirmation reported
                // by either service gives 404 with the service's message instead of 500.
                return NotFound(new { error = kex.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating PDF for load confirmation #{Id}", id);
                // Any other failure becomes a 500 whose error text includes the exception message.
                return StatusCode(500, new { error = "Failed to generate Load Confirmation PDF: " + ex.Message });
            }
        }
    }
}
