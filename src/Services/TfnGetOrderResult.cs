namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// One order read from TFN with the status and body of the reply; Order is null when none could
/// be read.
/// </summary>
public class TfnGetOrderResult
{
    public bool Success { get; set; }
    public int StatusCode { get; set; }
    public string Message { get; set; } = string.Empty;
    public TfnOrderSerializable? Order { get; set; }
    public string RawJson { get; set; } = string.Empty;
}
