using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>Request and envelope shapes of the complaint endpoints (interaction-trend, export, compare, sync).</summary>
public partial class CustomerReportsController : ControllerBase
{
    public sealed record RpaMetaDto(DateTime GeneratedAt, string SourceModeMonth, string SourceModeYear);

    public sealed record RpaEnvelopeDto<T>(T Data, RpaMetaDto Meta);

    public class CustomerInteractionTrendRequestDto
    {
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public List<string>? Statuses { get; set; }
        public string? CustomerCode { get; set; }
    }

    public class CustomerComplaintsComparisonRequestDto
    {
        /// <summary>yyyymm</summary>
        public int? MonthKey { get; set; }
        /// <summary>yyyy</summary>
        public int? YearKey { get; set; }
        public List<string>? Statuses { get; set; }
        public string? CustomerCode { get; set; }
    }

    public class CustomerComplaintSyncRequestDto
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string? CustomerCode { get; set; }
    }

    public class CustomerReportExportRequestDto
    {
        public string? Title { get; set; }
        public string? Intro { get; set; }
        public DateTime? DateFrom { get; set; }
        public string? PeriodRange { get; set; }
        public string? MonthInteractionsFilter { get; set; }
        public string? YearInteractionsFilter { get; set; }
        public List<CustomerInteractionTrendPointDto> Rows { get; set; } = new();
    }

    private static readonly string[] CustomerStatuses = { "ACTIVE", "SUSPENDED" };

    /// <summary>No statuses means no filter; each given status must be ACTIVE or SUSPENDED (any case).</summary>
    private static bool TryParseStatuses(List<string>? statuses, out IReadOnlyCollection<string>? statusFilter)
    {
        statusFilter = null;
        if (statuses == null || statuses.Count == 0) return true;
        var parsed = statuses.Select(s => (s ?? "").Trim().ToUpperInvariant()).Distinct().ToList();
        if (parsed.Any(s => !CustomerStatuses.Contains(s))) return false;
        statusFilter = parsed;
        return true;
    }

    private static RpaEnvelopeDto<T> CreateEnvelope<T>(T data, string sourceModeMonth, string sourceModeYear) =>
        new(data, new RpaMetaDto(DateTime.UtcNow, sourceModeMonth, sourceModeYear));
}
