namespace Talnomex.Dashboard.Backend.Services;

/// <summary>The customer rankings of the requested month and of the requested year, side by side.</summary>
public class CustomerComplaintsComparisonResultDto
{
    public int? MonthKey { get; set; }
    public int? YearKey { get; set; }
    public IReadOnlyList<CustomerInteractionTrendPointDto> Month { get; set; } = new List<CustomerInteractionTrendPointDto>();
    public IReadOnlyList<CustomerInteractionTrendPointDto> Year { get; set; } = new List<CustomerInteractionTrendPointDto>();
}
