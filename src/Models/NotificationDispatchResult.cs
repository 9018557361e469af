/*
 * Reports the outcome of a notification dispatch: attempt and success counts, total cost, the
 * channels used and a summary text.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class NotificationDispatchResult
{
    public bool Success { get; set; }
    public int MessagesAttempted { get; set; }
    public int MessagesSucceeded { get; set; }
    public decimal TotalCost { get; set; }
    public List<string> ChannelsUsed { get; set; } = new();
    public string Summary { get; set; } = "";
}
