namespace Talnomex.Dashboard.Backend.Services;

/// <summary>One failed authentication attempt seen by the brute-force protection.</summary>
public class SecurityIncidentInfo
{
    public DateTimeOffset Timestamp { get; set; }
    public string IpAddress { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string? Endpoint { get; set; }
    public string? AttemptedKeySnippet { get; set; }
    public bool TriggeredBan { get; set; }
}
