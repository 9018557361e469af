/*
 * Carries a days-since-last report by severity type: one row per group with its last date and day
 * count, and totals that add a nullable days value and last date for each of four fixed types. A
 * null days value means none was set for that type, which stays distinct from 0 days. Rows compute
 * nothing, and Items and Totals start non-null.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class AiSeverityDaysReportItemDto
{
    public int AutoNo { get; set; }
    public int AiType { get; set; }
    public string AiTypeName { get; set; } = string.Empty;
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

public class AiSeverityDaysReportTotalsDto
{
    /// <summary>
    /// Named TotalRecords here where the cause and type days totals use TotalGroups, so clients
    /// must read the matching name for each report.
    /// </summary>
    public int TotalRecords { get; set; }
    public decimal AvgDaysSinceLast { get; set; }
    public int MaxDaysSinceLast { get; set; }
    public int MinDaysSinceLast { get; set; }
    public int? MinorDays { get; set; }
    public DateTime? MinorLastDate { get; set; }
    public int? MajorDays { get; set; }
    public DateTime? MajorLastDate { get; set; }
    public int? FatalityDays { get; set; }
    public DateTime? FatalityLastDate { get; set; }
    public int? MultipleFatalitiesDays { get; set; }
    public DateTime? MultipleFatalitiesLastDate { get; set; }
    public int LongestStreakDays { get; set; }
    /// <summary>
    /// The streak and most-recent fields name a dimension rather than a cause, and stay empty until
    /// set.
    /// </summary>
    public string LongestStreakDimension { get; set; } = string.Empty;
    public int MostRecentDays { get; set; }
    public string MostRecentDimension { get; set; } = string.Empty;
}

public class AiSeverityDaysReportResponseDto
{
    public object? Company { get; set; }
    public string AsOfDateText { get; set; } = string.Empty;
    public string SiteText { get; set; } = string.Empty;
    public string FleetText { get; set; } = string.Empty;
    public string GroupText { get; set; } = string.Empty;
    public List<AiSeverityDaysReportItemDto> Items { get; set; } = [];
    public AiSeverityDaysReportTotalsDto Totals { get; set; } = new();
}
