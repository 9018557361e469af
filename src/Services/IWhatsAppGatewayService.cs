/*
 * Sends WhatsApp messages using a gateway config supplied per call, and normalises raw phone
 * numbers.
 */
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public interface IWhatsAppGatewayService
{
    Task<WhatsAppSendResult> SendMessageAsync(WhatsAppGatewayConfig config, WhatsAppSendRequest request);
    string NormalizePhoneNumber(string rawPhone);
}
