namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// The mobile tracking settings row as posted to api/mobile-tracking/settings.
/// </summary>
public class TrackingSettingsDto
{
    public int PingIntervalMovingSeconds { get; set; }
    public int PingIntervalStoppedSeconds { get; set; }
    public decimal SpeedThresholdMovingKmh { get; set; }
    public decimal SpeedingAlertKmh { get; set; }
    public bool? RequireControllerApproval { get; set; }
    public bool? TrackOnlyActiveTrips { get; set; }
}
