/*
 * Carries a register report: each item keeps its own cost, status, classification and descriptive
 * fields, items can sit flat on the response and also inside each group summary, and grouped
 * counts and costs plus overall totals sit beside them. Header texts come as separate strings for
 * report type, selection, date range and a full header. A separate bounds class holds the earliest
 * and latest dates for open, closed and all records as nullable values.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class AiRegisterReportItemDto
{
    public int AutoNo { get; set; }
    public DateTime? AiDate { get; set; }
    public string? AiTime { get; set; }
    public string? Title { get; set; }
    public string? Place { get; set; }
    /// <summary>
    /// Three separate classification fields are kept as strings, beside the single Classification
    /// label that defaults to "NCR".
    /// </summary>
    public string? NcrIncident { get; set; }
    public string? NcrAccident { get; set; }
    public string? NcrNcr { get; set; }
    public DateTime? ClosedOffDate { get; set; }
    public int AiType { get; set; }
    public int? CauseCode { get; set; }
    public string? DebCode { get; set; }
    public string? SubCode { get; set; }
    public string? RegNo { get; set; }
    public string? FleetNo { get; set; }
    public string? DriverCode { get; set; }
    public int? SiteNo { get; set; }
    public string? SiteName { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostIncl { get; set; }
    /// <summary>
    /// Nullable on the item but non-null on the group summary, so an item without a key must be
    /// given a string before it can be grouped.
    /// </summary>
    public string? GroupKey { get; set; }
    public string? GroupTitle { get; set; }
    public string? NonConformanceSummary { get; set; }
    public string? CorrectiveActionSummary { get; set; }
    public string NcrNo { get; set; } = string.Empty;
    public string Classification { get; set; } = "NCR";
    public string ClosedOff { get; set; } = "N";
    /// <summary>
    /// An item left unset reads as type 0 with this label and as open, since ClosedOff defaults to
    /// "N".
    /// </summary>
    public string AiTypeName { get; set; } = "0 - MINOR A/I";
    public string CauseName { get; set; } = string.Empty;
    public string DebName { get; set; } = string.Empty;
    public string SubName { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
}

public class AiRegisterReportGroupSummaryDto
{
    public string GroupKey { get; set; } = string.Empty;
    public string GroupTitle { get; set; } = string.Empty;
    public int TotalCount { get; set; }
    public int OpenCount { get; set; }
    public int ClosedCount { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostIncl { get; set; }
    public List<AiRegisterReportItemDto> Items { get; set; } = [];
}

public class AiRegisterReportTotalsDto
{
    public int TotalRecords { get; set; }
    public int TotalOpen { get; set; }
    public int TotalClosed { get; set; }
    public decimal ResolutionRatePct { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostIncl { get; set; }
    public int TotalIncidents { get; set; }
    public int TotalAccidents { get; set; }
    public int TotalNcrs { get; set; }
    public int TotalGroups { get; set; }
}

public class AiRegisterReportDateBoundsDto
{
    /// <summary>
    /// Each bound is null when no date was set, and serializes as null rather than as a minimum
    /// date.
    /// </summary>
    public DateTime? OpenMinDate { get; set; }
    public DateTime? OpenMaxDate { get; set; }
    public DateTime? ClosedMinDate { get; set; }
    public DateTime? ClosedMaxDate { get; set; }
    public DateTime? AllMinDate { get; set; }
    public DateTime? AllMaxDate { get; set; }
}

public class AiRegisterReportResponseDto
{
    public object? Company { get; set; }
    public string ReportTypeInfo { get; set; } = string.Empty;
    public string SelectionInfo { get; set; } = string.Empty;
    public string DateRangeInfo { get; set; } = string.Empty;
    public string FullHeaderInfo { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "ALL SITES", so a response whose SiteText is never set still carries that text.
    /// </summary>
    public string SiteText { get; set; } = "ALL SITES";
    public List<AiRegisterReportItemDto> Items { get; set; } = [];
    public List<AiRegisterReportGroupSummaryDto> Groups { get; set; } = [];
    public AiRegisterReportTotalsDto Totals { get; set; } = new();
}
