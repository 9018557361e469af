namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// A controller's decision on a pause request: APPROVED or REJECTED.
/// </summary>
public class ReviewPauseDto
{
    public string? Status { get; set; }
    public string? ReviewerNotes { get; set; }
}
