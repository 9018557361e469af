namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// The TFN login resolved for a supplier and subcontractor; Environment is "LIVE" or the URL
/// stored with the login.
/// </summary>
public class TfnApiCredentials
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string CustomerNumber { get; set; } = string.Empty;
    public string Environment { get; set; } = "LIVE";
}
