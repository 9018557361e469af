namespace Talnomex.Dashboard.Backend.Services;

/// <summary>One page of process-run history rows with the total match count.</summary>
public class ProcessRunHistoryResponseDto
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
    public List<ProcessRunLogRowDto> Items { get; set; } = new();
}
