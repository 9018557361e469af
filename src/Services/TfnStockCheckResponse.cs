namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// One stock check record; its fields are read from the raw JSON kept beside it.
/// </summary>
public class TfnStockCheckResponse
{
}
