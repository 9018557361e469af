/*
 * Serves the POST endpoints of the customer reports controller: interaction trend, PDF export,
 * period comparison and complaint-metric synchronization. Each handler swaps a null body for a
 * default request DTO, maps it to a service request and passes it to the shared _reportService
 * field. JSON results are wrapped in an RpaEnvelopeDto whose metadata names the source mode used
 * for month and year. The trend and comparison handlers check status filters first through
 * TryParseStatuses. The export handler builds PDF rows from the posted rows, or from the trend
 * service when none are posted.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Utils;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class CustomerReportsController : ControllerBase
{
    [HttpPost("interaction-trend")]
    public async Task<ActionResult<RpaEnvelopeDto<IReadOnlyList<CustomerInteractionTrendPointDto>>>> GetInteractionTrendAsync(
        [FromBody] CustomerInteractionTrendRequestDto? request,
        CancellationToken cancellationToken)
    {
        // A missing body becomes a default DTO, so an empty POST runs with default filters instead
        // of failing on null.
        var effectiveRequest = request ?? new CustomerInteractionTrendRequestDto();

        // An unparseable status list returns 400 before the service is called.
        if (!TryParseStatuses(effectiveRequest.Statuses, out var statusFilter))
        {
            return BadRequest(new { message = "Statut client invalide." });
        }

        var data = await _reportService.GetCustomerInteractionTrendAsync(
            new CustomerInteractionTrendRequest(
                effectiveRequest.DateFrom,
                effectiveRequest.DateTo,
                statusFilter,
                effectiveRequest.CustomerCode),
            cancellationToken);

        // Source mode depends only on whether any points came back. For example, three points
        // label both month and year as snapshots, while zero points label both as live fallback.
        var usedSnapshots = data.Count > 0;

        return Ok(CreateEnvelope(
            data,
            sourceModeMonth: usedSnapshots
                ? ComplaintsRpaCalculator.SourceModeSnapshots
                : ComplaintsRpaCalculator.SourceModeLiveFallback,
            sourceModeYear: usedSnapshots
                ? ComplaintsRpaCalculator.SourceModeSnapshots
                : ComplaintsRpaCalculator.SourceModeLiveFallback));
    }

    [HttpPost("export")]
    public async Task<IActionResult> ExportPdfAsync(
        [FromBody] CustomerReportExportRequestDto? request,
        CancellationToken cancellationToken)
    {
        var effectiveRequest = request ?? new CustomerReportExportRequestDto();

        // Posted rows are copied field by field into export rows, keeping the rank and figures the
        // client sent.
        var rows = effectiveRequest.Rows
            .Select(row => new CustomerReportExportRow(
                row.Rank,
                row.CustomerCode,
                row.CustomerName,
                row.TotalClaims,
                row.ClaimRatePercent,
                row.TotalCa))
            .ToList();

        // With no posted rows, the rows are rebuilt from the trend service. Only DateFrom carries
        // over, and date-to, status filter and customer code are passed as null.
        if (rows.Count == 0)
        {
            var trendData = await _reportService.GetCustomerInteractionTrendAsync(
                new CustomerInteractionTrendRequest(
                    effectiveRequest.DateFrom,
                    null,
                    statusFilter: null,
                    customerCode: null),
                cancellationToken);

            rows = trendData
                .Select(row => new CustomerReportExportRow(
                    row.Rank,
                    row.CustomerCode,
                    row.CustomerName,
                    row.TotalClaims,
                    row.ClaimRatePercent,
                    row.TotalCa))
                .ToList();
        }

        // The title, intro, period and filter texts are passed to the PDF generator as given, next
        // to whichever row set was chosen above.
        var bytes = CustomerReportPdfService.Generate(new CustomerReportExportData(
            effectiveRequest.Title,
            effectiveRequest.Intro,
            effectiveRequest.DateFrom,
            effectiveRequest.PeriodRange,
            effectiveRequest.MonthInteractionsFilter,
            effectiveRequest.YearInteractionsFilter,
            rows));

        // The bytes are served as a PDF download with a fixed file name.
        return File(bytes, "application/pdf", "suivi_interactions.pdf");
    }

    [HttpPost("compare")]
    public async Task<ActionResult<RpaEnvelopeDto<CustomerComplaintsComparisonResultDto>>> CompareCustomerPeriodAsync(
        [FromBody] CustomerComplaintsComparisonRequestDto? request,
        CancellationToken cancellationToken)
    {
        var effectiveRequest = request ?? new CustomerComplaintsComparisonRequestDto();

        if (!TryParseStatuses(effectiveRequest.Statuses, out var statusFilter))
        {
            return BadRequest(new { message = "Statut client invalide." });
        }

        var comparison = await _reportService.CompareComplaintMetricsByCustomerAsync(
            new CustomerComplaintsComparisonRequest(
                effectiveRequest.MonthKey,
                effectiveRequest.YearKey,
                statusFilter,
                effectiveRequest.CustomerCode),
            cancellationToken);

        // A null comparison from the service means neither a month key nor a year key was usable,
        // so the client gets 400 asking for at least one.
        if (comparison is null)
        {
            return BadRequest(new { message = "Saisir au moins le mois ou l'année pour lancer la comparaison." });
        }

        // Unlike the trend endpoint, both source modes are always reported as snapshots here.
        return Ok(new RpaEnvelopeDto<CustomerComplaintsComparisonResultDto>(
            Data: comparison,
            Meta: new RpaMetaDto(
                GeneratedAt: DateTime.UtcNow,
                SourceModeMonth: ComplaintsRpaCalculator.SourceModeSnapshots,
                SourceModeYear: ComplaintsRpaCalculator.SourceModeSnapshots)));
    }

    [HttpPost("sync")]
    public async Task<ActionResult<RpaEnvelopeDto<CustomerComplaintSyncResultDto>>> SynchronizeByCustomerAsync(
        [FromBody] CustomerComplaintSyncRequestDto? request,
        CancellationToken cancellationToken)
    {
        var effectiveRequest = request ?? new CustomerComplaintSyncRequestDto();

        // Only the two stored-procedure exception types are turned into responses; any other
        // exception propagates out of the action.
        try
        {
            var response = await _reportService.SynchronizeCustomerComplaintMetricsAsync(
                new CustomerComplaintSyncRequest(
                    effectiveRequest.StartDate,
                    effectiveRequest.EndDate,
                    effectiveRequest.CustomerCode),
                cancellationToken);

            return Ok(new RpaEnvelopeDto<CustomerComplaintSyncResultDto>(
                Data: response,
                Meta: new RpaMetaDto(
                    GeneratedAt: DateTime.UtcNow,
                    SourceModeMonth: ComplaintsRpaCalculator.SourceModeSnapshots,
                    SourceModeYear: ComplaintsRpaCalculator.SourceModeSnapshots)));
        }
        catch (StoredProcedureValidationException exception)
        {
            // Validation failures return 400 with the exception's own message.
            return BadRequest(new { message = exception.Message });
        }
        catch (StoredProcedureDependencyException exception)
        {
            // Dependency failures return 422, listing the missing procedures and dependencies
            // carried by the exception.
            return StatusCode(StatusCodes.Status422UnprocessableEntity, new
            {
                message = exception.Message,
                missingProcedures = exception.MissingProcedures,
                missingDependencies = exception.MissingDependencies
            });
        }
    }
}
