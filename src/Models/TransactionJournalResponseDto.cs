namespace Talnomex.Dashboard.Backend.Models;

/// <summary>One page of transaction journal rows with the summary over every matching row.</summary>
public class TransactionJournalResponseDto
{
    public TransactionJournalSummaryDto Summary { get; set; } = new();
    public List<TransactionJournalRowDto> Rows { get; set; } = new();
    public int TotalRows { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
}
