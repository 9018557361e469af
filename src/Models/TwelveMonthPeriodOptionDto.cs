/*
 * Describes one selectable twelve-month window by its start and end year-month, with labels and a
 * current-window flag. Nothing here checks the span.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class TwelveMonthPeriodOptionDto
{
    public int EndYear { get; set; }
    public int EndMonth { get; set; }
    public int StartYear { get; set; }
    public int StartMonth { get; set; }
    public string Label { get; set; } = string.Empty;
    public string WindowText { get; set; } = string.Empty;
    public bool IsCurrentWindow { get; set; }
}
