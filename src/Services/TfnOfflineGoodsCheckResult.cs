using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Reply of a TFN offline goods check for one warehouse, with each record's raw JSON.
/// </summary>
public class TfnOfflineGoodsCheckResult
{
    public bool Success { get; set; }
    public int StatusCode { get; set; }
    public string Message { get; set; } = string.Empty;
    public string RawOverallResponse { get; set; } = string.Empty;
    public List<TfnOfflineGoodsCheckResponse> Data { get; set; } = new List<TfnOfflineGoodsCheckResponse>();
    public List<string> RawChildItemJsonList { get; set; } = new List<string>();
}
