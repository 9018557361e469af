namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// One page of procurement rows with the total count of matching rows.
/// </summary>
public class PagedProcurementResult<T>
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
    public IEnumerable<T> Data { get; set; } = new List<T>();
}
