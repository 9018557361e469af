/*
 * Settings for one WhatsApp gateway: an on/off flag, a provider name defaulting to GENERIC_HTTP,
 * an endpoint, a token, account ids and a per-message cost defaulting to 0.3500m.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class WhatsAppGatewayConfig
{
    public bool Enabled { get; set; }
    public string Provider { get; set; } = "GENERIC_HTTP";
    public string ApiUrl { get; set; } = "";
    public string ApiToken { get; set; } = "";
    public string PhoneNumberId { get; set; } = "";
    public string BusinessAccountId { get; set; } = "";
    public decimal CostPerMsg { get; set; } = 0.3500m;
}
