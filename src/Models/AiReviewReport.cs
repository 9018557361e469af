/*
 * Carries a review report: each item holds status flags with their dates, review data, costs,
 * counts, long texts and urgency fields. The response wraps the items with a numeric filter mode,
 * header texts and totals broken down by urgency band and classification. The classes compute
 * nothing, so DaysRemaining, Overdue and UrgencyStatus must be set together by whoever fills an
 * item.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class AiReviewReportItemDto
{
    public int AutoNo { get; set; }
    public DateTime? AiDate { get; set; }
    public string? AiTime { get; set; }
    public string? Title { get; set; }
    public string? Place { get; set; }
    public string? NcrIncident { get; set; }
    public string? NcrAccident { get; set; }
    public string? NcrNcr { get; set; }
    /// <summary>
    /// Unlike the other report items, ClosedOff here is nullable with no default, and each flag
    /// sits beside its own nullable date.
    /// </summary>
    public string? ClosedOff { get; set; }
    public DateTime? ClosedOffDate { get; set; }
    public string? ToBeReviewed { get; set; }
    public DateTime? ToBeReviewedDate { get; set; }
    public string? Reviewed { get; set; }
    public DateTime? ReviewedDate { get; set; }
    public string? ReviewedUser { get; set; }
    public string? ToNcr { get; set; }
    public int? CauseCode { get; set; }
    public string? DebCode { get; set; }
    public string? SubCode { get; set; }
    public string? RegNo { get; set; }
    public string? DriverCode { get; set; }
    public string? SiteName { get; set; }
    public int? Severity { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostIncl { get; set; }
    public int VehicleCount { get; set; }
    public int EmployeeCount { get; set; }
    /// <summary>
    /// A plain int, so it can hold negative values; nothing here ties its sign to Overdue.
    /// </summary>
    public int DaysRemaining { get; set; }
    public bool Overdue { get; set; }
    public string? NonConformanceText { get; set; }
    public string? CorrectiveActionText { get; set; }
    public string? ReviewNotesText { get; set; }
    public string NcrNo { get; set; } = string.Empty;
    public string Classification { get; set; } = "NCR";
    public string CauseName { get; set; } = string.Empty;
    public string DebName { get; set; } = string.Empty;
    public string SubName { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    /// <summary>
    /// SeverityName starts as "STANDARD" and UrgencyStatus as "due_30d", so an item whose severity
    /// or urgency is never set still reports those values.
    /// </summary>
    public string SeverityName { get; set; } = "STANDARD";
    public string UrgencyStatus { get; set; } = "due_30d";
    public string StatusText { get; set; } = string.Empty;
}

public class AiReviewReportTotalsDto
{
    public int TotalInPipeline { get; set; }
    public int OverdueCount { get; set; }
    /// <summary>
    /// Each urgency band count is stored on its own; nothing here checks that they add up to
    /// TotalInPipeline.
    /// </summary>
    public int DueIn7DaysCount { get; set; }
    public int DueIn15DaysCount { get; set; }
    public int DueIn30DaysCount { get; set; }
    public int ReviewedCount { get; set; }
    public decimal TotalCostExcl { get; set; }
    public decimal TotalCostIncl { get; set; }
    public int IncidentCount { get; set; }
    public int AccidentCount { get; set; }
    public int NcrCount { get; set; }
    public decimal AvgCostPerNcr { get; set; }
}

public class AiReviewReportResponseDto
{
    /// <summary>
    /// A plain int code that the class gives no named values, so 0 is what an unset response
    /// carries.
    /// </summary>
    public int FilterMode { get; set; }
    public string SelectionTitle { get; set; } = "ALL";
    public string SelectionDateText { get; set; } = string.Empty;
    public string FleetText { get; set; } = "ALL FLEET";
    public string SiteText { get; set; } = "ALL SITES";
    public object? Company { get; set; }
    public List<AiReviewReportItemDto> Items { get; set; } = [];
    public AiReviewReportTotalsDto Totals { get; set; } = new();
}
