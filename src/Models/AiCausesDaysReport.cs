/*
 * Carries a days-since-last report by cause: one row per group with its last date and day count,
 * plus totals across those rows, under header texts. The rows hold no logic; LastDays is stored
 * beside LastDate rather than derived from it, so the two must be filled together. Items and
 * Totals start non-null, so an empty result serializes as an empty list and zeroed totals.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class AiCausesDaysReportItemDto
{
    public int AutoNo { get; set; }
    public string CauseName { get; set; } = string.Empty;
    public int CauseCode { get; set; }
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

public class AiCausesDaysReportTotalsDto
{
    public int TotalGroups { get; set; }
    public decimal AvgDaysSinceLast { get; set; }
    public int MaxDaysSinceLast { get; set; }
    public int MinDaysSinceLast { get; set; }
    public int LongestStreakDays { get; set; }
    /// <summary>
    /// Each streak figure pairs with a cause name, and the name stays empty until it is set.
    /// </summary>
    public string LongestStreakCause { get; set; } = string.Empty;
    public int MostRecentDays { get; set; }
    public string MostRecentCause { get; set; } = string.Empty;
}

public class AiCausesDaysReportResponseDto
{
    public object? Company { get; set; }
    public string AsOfDateText { get; set; } = string.Empty;
    public string SiteText { get; set; } = string.Empty;
    public string FleetText { get; set; } = string.Empty;
    public string GroupText { get; set; } = string.Empty;
    public List<AiCausesDaysReportItemDto> Items { get; set; } = [];
    public AiCausesDaysReportTotalsDto Totals { get; set; } = new();
}
