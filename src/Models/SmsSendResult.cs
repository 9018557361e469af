/*
 * Outcome of one SMS send, with optional raw response and error text.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class SmsSendResult
{
    public bool Success { get; set; }
    public string? ResponsePayload { get; set; }
    public string? ErrorMessage { get; set; }
}
