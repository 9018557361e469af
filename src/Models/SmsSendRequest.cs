/*
 * Carries one SMS to send: recipient, text, order number, and the gateway address and credentials
 * supplied with each request.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class SmsSendRequest
{
    public string RecipientPhone { get; set; } = "";
    public string MessageText { get; set; } = "";
    public int OrderNo { get; set; }
    public string GatewayUrl { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}
