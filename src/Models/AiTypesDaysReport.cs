/*
 * Carries a days-since-last report by type: one row per group with its last date and day count,
 * with totals giving minimum, maximum and average days plus a nullable days value for five fixed
 * type combinations. Items and Totals start non-null, and nothing is computed here.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class AiTypesDaysReportItemDto
{
    public int AutoNo { get; set; }
    public string AiTypeName { get; set; } = string.Empty;
    public int AiType { get; set; }
    public DateTime? LastDate { get; set; }
    public int LastDays { get; set; }
    public string? CrNumber { get; set; }
    public string? CrName { get; set; }
    public string? DebCode { get; set; }
    public string? DebName { get; set; }
    public string? RegNo { get; set; }
    public string? DriverNo { get; set; }
    public string? DriverName { get; set; }
    public string GroupKey { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
}

public class AiTypesDaysReportTotalsDto
{
    public int TotalGroups { get; set; }
    public decimal AvgDaysSinceLast { get; set; }
    public int MaxDaysSinceLast { get; set; }
    public int MinDaysSinceLast { get; set; }
    /// <summary>
    /// Null means no value was set for that type, distinct from 0 days; unlike the severity days
    /// totals, these carry no matching last dates.
    /// </summary>
    public int? IncidentDays { get; set; }
    public int? AccidentDays { get; set; }
    public int? NcrDays { get; set; }
    public int? IncidentNcrDays { get; set; }
    public int? AccidentNcrDays { get; set; }
}

public class AiTypesDaysReportResponseDto
{
    public object? Company { get; set; }
    public string AsOfDateText { get; set; } = string.Empty;
    public string SiteText { get; set; } = string.Empty;
    public string FleetText { get; set; } = string.Empty;
    public string GroupText { get; set; } = string.Empty;
    public List<AiTypesDaysReportItemDto> Items { get; set; } = [];
    public AiTypesDaysReportTotalsDto Totals { get; set; } = new();
}
