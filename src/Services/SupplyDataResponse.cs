namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Rows of a supply data query and how many there are.
/// </summary>
public class SupplyDataResponse
{
    public List<dynamic> Data { get; set; } = new();
    public int Total { get; set; }
}
