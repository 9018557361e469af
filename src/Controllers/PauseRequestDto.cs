namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// A driver's request to pause tracking on a trip.
/// </summary>
public class PauseRequestDto
{
    public int LoadConNo { get; set; }
    public string? RegNo { get; set; }
    public string? Reason { get; set; }
    public string? Notes { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public string? LocationName { get; set; }
}
