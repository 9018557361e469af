namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Outcome of a procurement write: success flag, message for the user and the value produced.
/// </summary>
public class ProcurementActionResult<T>
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public T? Data { get; set; }
}
