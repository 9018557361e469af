/*
 * Row models for three planned-maintenance reports. Each row type extends MaintenanceScheduleDto,
 * so a row carries every schedule field, including its linked job cards, plus the figures for its
 * own report. PlannedMaintenanceReportsSummaryDto holds counts and an open-job-card cost total
 * across the reports. These classes only hold values; nothing here computes them.
 */
namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Planned Maintenance: In Progress Report DTO
/// </summary>
public class PlannedMaintenanceInProgressReportDto : MaintenanceScheduleDto
{
    /// <summary>
    /// Hours are doubles, with ElapsedText and DelayText as separate text fields; ProgressPercent
    /// is nullable, so a row can carry no progress value at all.
    /// </summary>
    public double ElapsedHours { get; set; }
    public bool IsOverdue { get; set; }
    public double DelayHours { get; set; }
    public string? ElapsedText { get; set; } = string.Empty;
    public string? DelayText { get; set; } = string.Empty;
    public double? ProgressPercent { get; set; }
    public decimal TotalIncurredCost { get; set; }
}

/// <summary>
/// Planned Maintenance: Job Cards Incomplete Report DTO
/// </summary>
public class PlannedMaintenanceJobcardsIncompleteReportDto : MaintenanceScheduleDto
{
    public DateTime CompletedDate { get; set; }
    public int DaysSinceCompletion { get; set; }
    /// <summary>
    /// IssueType defaults to NO_JOBCARDS when left unset.
    /// </summary>
    public string? IssueType { get; set; } = "NO_JOBCARDS";
    public string? IssueDescription { get; set; } = string.Empty;
    /// <summary>
    /// This TotalCostIncl sits on the row itself, apart from the TotalCostIncl on each inherited
    /// LinkedJobCards entry.
    /// </summary>
    public decimal TotalCostIncl { get; set; }
    public bool CanCreateJobCard { get; set; }
}

/// <summary>
/// Planned Maintenance: Skipped & Missed Report DTO
/// </summary>
public class PlannedMaintenanceSkippedReportDto : MaintenanceScheduleDto
{
    /// <summary>
    /// Category defaults to SKIPPED when left unset.
    /// </summary>
    public string? Category { get; set; } = "SKIPPED";
    public string? Reason { get; set; } = string.Empty;
    public DateTime DueDate { get; set; }
    public int DaysOverdue { get; set; }
}

// ========== SUMMARY DTO ==========
public class PlannedMaintenanceReportsSummaryDto
{
    public int InProgressCount { get; set; }
    public int InProgressOverdueCount { get; set; }
    public int JobcardsIncompleteCount { get; set; }
    public int NoJobcardsCount { get; set; }
    public int OpenJobcardsCount { get; set; }
    public int SkippedCount { get; set; }
    public int CancelledCount { get; set; }
    public int MissedDueDateCount { get; set; }
    public decimal TotalIncurredCostOnOpenJobcards { get; set; }
}
