/*
 * Carries a count-only report by cause: header texts, flat detail rows, grouped summary rows and a
 * totals object, with the shape of the cost variant minus its cost, quote, order and invoice
 * fields. No property is computed here, so AiCount, CoCount, OpenCount and ResolutionRatePct must
 * be kept in step by the code that fills them. Lists and totals start non-null, so empty reports
 * still serialize fully.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class AiCausesReportItemDto
{
    public int AutoNo { get; set; }
    /// <summary>
    /// Nullable on the detail row but a plain int on the summary row, so a row without a cause
    /// needs some int chosen before grouping.
    /// </summary>
    public int? CauseCode { get; set; }
    public DateTime? AiDate { get; set; }
    public int AiType { get; set; }
    public string? DebCode { get; set; }
    public string? DebName { get; set; }
    public string? SubCode { get; set; }
    public string? SubName { get; set; }
    public string? RegNo { get; set; }
    public string? DriverCode { get; set; }
    public string? DriverName { get; set; }
    public string? SiteName { get; set; }
    public string NcrNo { get; set; } = string.Empty;
    public string CauseName { get; set; } = string.Empty;
    public string AiTypeName { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "N", so a new row counts as open until set.
    /// </summary>
    public string ClosedOff { get; set; } = "N";
}

public class AiCausesSummaryGroupDto
{
    public int CauseCode { get; set; }
    public string CauseName { get; set; } = string.Empty;
    public string? SubCode { get; set; }
    public string? DebCode { get; set; }
    public string? TruckReg { get; set; }
    public string? DriverNo { get; set; }
    public int AiCount { get; set; }
    public int CoCount { get; set; }
    public int OpenCount { get; set; }
    public decimal ResolutionRatePct { get; set; }
    public string GroupKey { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
}

public class AiCausesReportTotalsDto
{
    public int TotalRecords { get; set; }
    public int TotalClosed { get; set; }
    public int TotalOpen { get; set; }
    public int TotalCauses { get; set; }
    public decimal ResolutionRatePct { get; set; }
    /// <summary>
    /// TopCauseName starts empty and TopCauseCount at 0, which is what the totals carry until both
    /// are set.
    /// </summary>
    public string TopCauseName { get; set; } = string.Empty;
    public int TopCauseCount { get; set; }
}

public class AiCausesReportResponseDto
{
    public object? Company { get; set; }
    public string DateRangeText { get; set; } = string.Empty;
    public string SiteText { get; set; } = string.Empty;
    public string FleetText { get; set; } = string.Empty;
    public string GroupText { get; set; } = string.Empty;
    public List<AiCausesReportItemDto> Details { get; set; } = [];
    public List<AiCausesSummaryGroupDto> Summaries { get; set; } = [];
    public AiCausesReportTotalsDto Totals { get; set; } = new();
}
