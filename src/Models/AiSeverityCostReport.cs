/*
 * Carries a cost report grouped by severity type: header texts, flat detail rows each with a cost,
 * grouped summary rows and totals. The totals split count, cost and closed count into four fixed
 * buckets, each as its own property rather than a keyed list, so a type value outside them has no
 * slot. Nothing here computes or checks the figures, and lists and totals start non-null.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class AiSeverityCostReportItemDto
{
    public int AutoNo { get; set; }
    /// <summary>
    /// AiType is a plain int while AiTypeName starts empty, so the display name must be set
    /// separately from the number.
    /// </summary>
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
    public decimal Cost { get; set; }
    public string? CostDesc { get; set; }
    public string? CostType { get; set; }
    public string? SiteName { get; set; }
    public string? QuoteNo { get; set; }
    public string? OrderNo { get; set; }
    public string? InvoiceNo { get; set; }
    public string NcrNo { get; set; } = string.Empty;
    public string ClosedOff { get; set; } = "N";
}

public class AiSeverityCostSummaryGroupDto
{
    /// <summary>
    /// Spelled AutoNr here but AutoNo on the detail row, so mapping code must use each name as it
    /// stands.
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
    public int AiCount { get; set; }
    public int CoCount { get; set; }
    public int OpenCount { get; set; }
    public decimal Cost { get; set; }
    /// <summary>
    /// Stored, not derived: when AiCount is 0 no average follows from the counts, so whoever fills
    /// the row decides what goes here.
    /// </summary>
    public decimal AvgCostPerAi { get; set; }
    public decimal ResolutionRatePct { get; set; }
    public string GroupKey { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
}

public class AiSeverityCostReportTotalsDto
{
    public int TotalRecords { get; set; }
    public int TotalClosed { get; set; }
    public int TotalOpen { get; set; }
    public decimal TotalCost { get; set; }
    public decimal AvgCostPerRecord { get; set; }
    public decimal ResolutionRatePct { get; set; }
    /// <summary>
    /// The four counts, four costs and four closed counts follow the same bucket order; adding a
    /// bucket means adding three properties.
    /// </summary>
    public int MinorCount { get; set; }
    public int MajorCount { get; set; }
    public int FatalityCount { get; set; }
    public int MultipleFatalitiesCount { get; set; }
    public decimal MinorCost { get; set; }
    public decimal MajorCost { get; set; }
    public decimal FatalityCost { get; set; }
    public decimal MultipleFatalitiesCost { get; set; }
    public int MinorClosed { get; set; }
    public int MajorClosed { get; set; }
    public int FatalityClosed { get; set; }
    public int MultipleFatalitiesClosed { get; set; }
}

public class AiSeverityCostReportResponseDto
{
    public object? Company { get; set; }
    public string DateRangeText { get; set; } = string.Empty;
    public string SiteText { get; set; } = string.Empty;
    public string FleetText { get; set; } = string.Empty;
    public string GroupText { get; set; } = string.Empty;
    public List<AiSeverityCostReportItemDto> Details { get; set; } = [];
    public List<AiSeverityCostSummaryGroupDto> Summaries { get; set; } = [];
    public AiSeverityCostReportTotalsDto Totals { get; set; } = new();
}
