namespace Talnomex.Dashboard.Backend.Models;

/// <summary>A yyyyMM accounting period offered in the transaction journal lookups.</summary>
public class TransactionJournalPeriodOptionDto
{
    public int Period { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public int TransactionCount { get; set; }
    public string Label { get; set; } = string.Empty;
    public bool IsCurrent { get; set; }
}
