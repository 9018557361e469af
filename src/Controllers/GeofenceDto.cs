namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// A tracking zone as posted to api/mobile-tracking/geofences; zero or unset sizes fall back to the
/// controller's defaults.
/// </summary>
public class GeofenceDto
{
    public string ZoneCode { get; set; } = string.Empty;
    public string ZoneName { get; set; } = string.Empty;
    public string? ZoneType { get; set; }
    public decimal Latitude { get; set; }
    public decimal Longitude { get; set; }
    public int RadiusMeters { get; set; }
    public int SpeedLimitKmh { get; set; }
    public int MaxDwellMinutes { get; set; }
    public bool? IsActive { get; set; }
    public string? Notes { get; set; }
}
