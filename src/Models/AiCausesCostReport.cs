/*
 * Carries a cost report grouped by cause: the response holds header texts, flat detail rows with a
 * cost each, grouped summary rows and one totals object. The classes only hold data, so every
 * count, average, percentage and group key must be set by whoever fills them; nothing here
 * recomputes or checks them. Lists and totals start non-null, so an empty report still serializes
 * as empty arrays and zeroed totals.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class AiCausesCostReportItemDto
{
    public int AutoNo { get; set; }
    /// <summary>
    /// Nullable here but a plain int on the summary row, so a detail row without a cause needs some
    /// int chosen for it before it can be summarized.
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
    public decimal Cost { get; set; }
    public string? CostDesc { get; set; }
    public string? CostType { get; set; }
    public string? SiteName { get; set; }
    public string? QuoteNo { get; set; }
    public string? OrderNo { get; set; }
    public string? InvoiceNo { get; set; }
    /// <summary>
    /// NcrNo, CauseName and AiTypeName start empty rather than null, so the output always carries a
    /// string for them.
    /// </summary>
    public string NcrNo { get; set; } = string.Empty;
    public string CauseName { get; set; } = string.Empty;
    public string AiTypeName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "N", so a row reads as open until the flag is set.
    /// </summary>
    public string ClosedOff { get; set; } = "N";
}

public class AiCausesCostSummaryGroupDto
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
    public decimal Cost { get; set; }
    public decimal AvgCostPerAi { get; set; }
    public decimal ResolutionRatePct { get; set; }
    public string GroupKey { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
}

public class AiCausesCostReportTotalsDto
{
    public int TotalRecords { get; set; }
    public int TotalClosed { get; set; }
    public int TotalOpen { get; set; }
    public decimal TotalCost { get; set; }
    public decimal AvgCostPerRecord { get; set; }
    public int TotalCauses { get; set; }
    public decimal ResolutionRatePct { get; set; }
    public string TopCostCauseName { get; set; } = string.Empty;
    public decimal TopCostCauseAmount { get; set; }
}

public class AiCausesCostReportResponseDto
{
    /// <summary>
    /// Typed as object, so whatever is assigned is serialized by its runtime shape, and as null
    /// when left unset.
    /// </summary>
    public object? Company { get; set; }
    public string DateRangeText { get; set; } = string.Empty;
    public string SiteText { get; set; } = string.Empty;
    public string FleetText { get; set; } = string.Empty;
    public string GroupText { get; set; } = string.Empty;
    public List<AiCausesCostReportItemDto> Details { get; set; } = [];
    public List<AiCausesCostSummaryGroupDto> Summaries { get; set; } = [];
    public AiCausesCostReportTotalsDto Totals { get; set; } = new();
}
