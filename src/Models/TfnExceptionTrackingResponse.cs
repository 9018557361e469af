namespace Talnomex.Dashboard.Backend.Models;

/// <summary>
/// One exception TFN tracks on a package: its description and type ("D" delivery, "C"
/// collection).
/// </summary>
public class TfnExceptionTrackingResponse
{
    public string TfnExceptionDesc { get; set; } = string.Empty;
    public string ExceptionType { get; set; } = string.Empty;
}
