/*
 * Sends one test WhatsApp message, with a QR image attached, through the WhatsApp gateway service,
 * then writes the outcome to the central log. Gateway settings come from the first companyinfo row
 * and fall back to defaults when that row or a column is missing. Any exception is caught and
 * returned as a failed result instead of being thrown.
 */
using System.Text.Json;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class DieselNotificationService : IDieselNotificationService
{
    public async Task<NotificationDispatchResult> SendTestWhatsAppAsync(string testPhone, string testMessage, string? companyDb = null)
    {
        var result = new NotificationDispatchResult();

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // Only the first row is read; with no row, company is null, so the provider becomes
            // GENERIC_HTTP, the URL, token and IDs become empty, and the cost becomes 0.35.
            dynamic? company = await conn.QueryFirstOrDefaultAsync<object>("SELECT * FROM companyinfo LIMIT 1");

            // Enabled is forced to true, so the test sends whatever the stored enabled setting is.
            var waConfig = new WhatsAppGatewayConfig
            {
                Enabled = true,
                Provider = company?.whatsapp_provider?.ToString() ?? "GENERIC_HTTP",
                ApiUrl = company?.whatsapp_api_url?.ToString() ?? "",
                ApiToken = company?.whatsapp_api_token?.ToString() ?? "",
                PhoneNumberId = company?.whatsapp_phone_number_id?.ToString() ?? "",
                BusinessAccountId = company?.whatsapp_business_account_id?.ToString() ?? "",
                CostPerMsg = Convert.ToDecimal(company?.whatsapp_cost_per_msg ?? 0.35m)
            };

            // A null, empty or whitespace message is replaced by a default text stamped with local
            // server time.
            var msg = !string.IsNullOrWhiteSpace(testMessage)
                ? testMessage
                : $"TalnoMex WhatsApp Gateway Test: Connection verified successfully at {DateTime.Now:yyyy-MM-dd HH:mm:ss}!";

            // The same QR image is passed both as raw bytes and as a base64 data URI.
            var qrBytes = _qrCodeService.GenerateQrCodePng("TALNOMEX TEST QR CODE VERIFIED", 10);
            var qrBase64 = "data:image/png;base64," + Convert.ToBase64String(qrBytes);

            var request = new WhatsAppSendRequest
            {
                RecipientPhone = testPhone,
                RecipientName = "Test Recipient",
                MessageText = msg,
                QrCodeBytes = qrBytes,
                QrCodeBase64 = qrBase64,
                OrderNo = 0,
                DepotName = "TEST DEPOT",
                VehicleReg = "TEST-REG"
            };

            // Attempted is set before sending, so a throwing send still reports 1 attempt with 0
            // successes.
            result.MessagesAttempted = 1;
            var sendResult = await _whatsAppGatewayService.SendMessageAsync(waConfig, request);
            result.Success = sendResult.Success;
            result.MessagesSucceeded = sendResult.Success ? 1 : 0;
            // Cost counts only on success, for example 0.35 on success and 0 on failure.
            result.TotalCost = sendResult.Success ? waConfig.CostPerMsg : 0;
            result.Summary = sendResult.Success ? "Test WhatsApp sent successfully!" : $"Failed to send test WhatsApp: {sendResult.ErrorMessage}";

            // The log entry is written for both outcomes and always records the per-message cost;
            // if logging throws, the catch turns the result into a failure.
            await RecordCentralLogAsync(new CentralLogEntry {
                CompanyDb = !string.IsNullOrWhiteSpace(companyDb) ? companyDb : _dbConnectionFactory.DatabaseName,
                CompanyName = company?.COMPANYNAME?.ToString() ?? "Test Company",
                Channel = "WHATSAPP",
                Provider = waConfig.Provider,
                OrderNo = 0,
                DepotCode = 0,
                DepotName = "TEST DEPOT",
                VehicleReg = "TEST-REG",
                ControllerCode = "TEST",
                ControllerName = "Test User",
                RecipientCell = testPhone,
                TemplateType = "TEST",
                HasQrCode = "Y",
                MessageBody = msg,
                CostAmount = waConfig.CostPerMsg,
                Status = sendResult.Success ? "SENT" : "FAILED",
                ResponsePayload = sendResult.ResponsePayload,
                ErrorReason = sendResult.ErrorMessage
            });
        }
        catch (Exception ex)
        {
            // This also covers failures to open the connection or query companyinfo.
            result.Success = false;
            result.Summary = $"Error: {ex.Message}";
        }

        return result;
    }
}
