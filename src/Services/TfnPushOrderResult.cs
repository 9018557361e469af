namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Outcome of sending, changing or deleting an order on TFN. OrderNumber and VirtualCardNumber
/// are empty when TFN gave none; RawResponse keeps the last body TFN sent.
/// </summary>
public class TfnPushOrderResult
{
    public bool Success { get; set; }
    /// <summary>The same flag as Success, under the name the order push of TfnService.OrderPodAndStockApi.cs sets.</summary>
    public bool IsSuccess { get => Success; set => Success = value; }
    public int StatusCode { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string VirtualCardNumber { get; set; } = string.Empty;
    public string ValidationResult { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string RawResponse { get; set; } = string.Empty;
    public string ReceiptResponse { get; set; } = string.Empty;
}
