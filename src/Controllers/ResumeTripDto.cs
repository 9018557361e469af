namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Ends the open pause requests of a trip.
/// </summary>
public class ResumeTripDto
{
    public int LoadConNo { get; set; }
}
