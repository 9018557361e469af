namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Generic paged result wrapper returned by list endpoints.
/// </summary>
public class PagedResult<T>
{
    public IEnumerable<T> Items { get; set; } = new List<T>();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }

    /// <summary>
    /// Rounds up so a partial last page counts, e.g. 101 items at 50 per page gives 3 pages; zero
    /// PageSize yields 0 instead of dividing by zero.
    /// </summary>
    public int TotalPages => PageSize > 0
        ? (int)Math.Ceiling((double)TotalCount / PageSize)
        : 0;
}
