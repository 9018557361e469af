/*
 * Outcome of one WhatsApp send, with optional message id, raw response and error text.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class WhatsAppSendResult
{
    public bool Success { get; set; }
    public string? MessageId { get; set; }
    public string? ResponsePayload { get; set; }
    public string? ErrorMessage { get; set; }
}
