namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// One position ping from the driver app.
/// </summary>
public class TelemetryPingDto
{
    public int? LoadConNo { get; set; }
    public string? RegNo { get; set; }
    public string? FleetNo { get; set; }
    public decimal Latitude { get; set; }
    public decimal Longitude { get; set; }
    public decimal SpeedKmh { get; set; }
    public decimal? Heading { get; set; }
    public decimal? AccuracyMeters { get; set; }
    public DateTime? RecordedAt { get; set; }
}
