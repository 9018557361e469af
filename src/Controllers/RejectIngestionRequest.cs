/*
 * Carries an optional reason, which may be absent and stays null.
 */
namespace Talnomex.Dashboard.Backend.Controllers;

public class RejectIngestionRequest
{
    public string? Reason { get; set; }
}
