/*
 * Sends SMS through a gateway and normalises raw phone numbers.
 */
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public interface ISmsGatewayService
{
    Task<SmsSendResult> SendSmsAsync(SmsSendRequest request);
    string NormalizePhoneNumber(string rawPhone);
}
