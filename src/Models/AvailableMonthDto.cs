/*
 * Carries one selectable year and month, with a display label and a flag marking the current
 * month.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class AvailableMonthDto
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string Label { get; set; } = string.Empty;
    public bool IsCurrentMonth { get; set; }
}
