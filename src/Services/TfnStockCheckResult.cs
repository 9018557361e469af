using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Reply of a TFN stock check, by warehouse or by product, with each record's raw JSON.
/// </summary>
public class TfnStockCheckResult
{
    public bool Success { get; set; }
    public int StatusCode { get; set; }
    public string Message { get; set; } = string.Empty;
    public string RawResponse { get; set; } = string.Empty;
    public List<TfnStockCheckResponse> Data { get; set; } = new List<TfnStockCheckResponse>();
    public List<string> RawResponseList { get; set; } = new List<string>();
}
