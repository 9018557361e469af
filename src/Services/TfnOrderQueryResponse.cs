namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// One record of a TFN order status query; MyResult is "Error" for an order TFN could not report.
/// </summary>
public class TfnOrderQueryResponse
{
    public string MyResult { get; set; } = string.Empty;
}
