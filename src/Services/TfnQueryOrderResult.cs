using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Reply of a TFN order status query: the typed records and each record's raw JSON.
/// </summary>
public class TfnQueryOrderResult
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Message { get; set; } = string.Empty;
    public string RawResponse { get; set; } = string.Empty;
    public List<TfnOrderQueryResponse> OrderData { get; set; } = new List<TfnOrderQueryResponse>();
    public List<string> RawResponseList { get; set; } = new List<string>();
}
