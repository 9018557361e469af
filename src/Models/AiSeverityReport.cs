/*
 * Carries a count-only report by severity type: header texts, detail rows, summary rows and totals
 * with a count and a closed count for four fixed types, in the cost variant's shape without its
 * cost fields. No figure is computed or checked here; ClosedOff defaults to "N" on details, and
 * lists and totals start non-null so empty reports still serialize fully.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class AiSeverityReportItemDto
{
    public int AutoNo { get; set; }
    public int AiType { get; set; }
    public string AiTypeName { get; set; } = string.Empty;
    public DateTime? AiDate { get; set; }
    public string? DebCode { get; set; }
    public string? DebName { get; set; }
    public string? SubCode { get; set; }
    public string? SubName { get; set; }
    public string? RegNo { get; set; }
    public string? DriverCode { get; set; }
    public string? DriverName { get; set; }
    public string? SiteName { get; set; }
    public string NcrNo { get; set; } = string.Empty;
    public string ClosedOff { get; set; } = "N";
}

public class AiSeveritySummaryGroupDto
{
    /// <summary>
    /// Spelled AutoNr, unlike AutoNo on the detail row.
    /// </summary>
    public int AutoNr { get; set; }
    public int AiType { get; set; }
    public string AiTypeName { get; set; } = string.Empty;
    public string? SubCode { get; set; }
    public string? SubName { get; set; }
    public string? DebCode { get; set; }
    public string? DebName { get; set; }
    public string? TruckReg { get; set; }
    public string? DriverNo { get; set; }
    public string? DriverName { get; set; }
    /// <summary>
    /// AiCount, CoCount and OpenCount are separate stored counts; nothing here enforces that the
    /// last two sum to the first.
    /// </summary>
    public int AiCount { get; set; }
    public int CoCount { get; set; }
    public int OpenCount { get; set; }
    public decimal ResolutionRatePct { get; set; }
    public string GroupKey { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
}

public class AiSeverityReportTotalsDto
{
    public int TotalRecords { get; set; }
    public int TotalClosed { get; set; }
    public int TotalOpen { get; set; }
    public decimal ResolutionRatePct { get; set; }
    /// <summary>
    /// Each of the four types has a count and a closed count; the open figure per type is not
    /// stored and can only be had as count minus closed.
    /// </summary>
    public int MinorCount { get; set; }
    public int MajorCount { get; set; }
    public int FatalityCount { get; set; }
    public int MultipleFatalitiesCount { get; set; }
    public int MinorClosed { get; set; }
    public int MajorClosed { get; set; }
    public int FatalityClosed { get; set; }
    public int MultipleFatalitiesClosed { get; set; }
}

public class AiSeverityReportResponseDto
{
    public object? Company { get; set; }
    public string DateRangeText { get; set; } = string.Empty;
    public string SiteText { get; set; } = string.Empty;
    public string FleetText { get; set; } = string.Empty;
    public string GroupText { get; set; } = string.Empty;
    public List<AiSeverityReportItemDto> Details { get; set; } = [];
    public List<AiSeveritySummaryGroupDto> Summaries { get; set; } = [];
    public AiSeverityReportTotalsDto Totals { get; set; } = new();
}
