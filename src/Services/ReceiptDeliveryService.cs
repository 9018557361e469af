using System.Net;
using System.Text;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Sends a customer receipt (customer_receipt with its items and payments) to a mobile number
/// through the company's WhatsApp gateway, or to an e-mail address through the company's SMTP
/// server, both as set up in companyinfo.
/// </summary>
public class ReceiptDeliveryService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IWhatsAppGatewayService _whatsAppGatewayService;

    public ReceiptDeliveryService(DbConnectionFactory dbConnectionFactory, IWhatsAppGatewayService whatsAppGatewayService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _whatsAppGatewayService = whatsAppGatewayService;
    }

    public async Task<ReceiptDeliveryResult> SendWhatsAppReceiptAsync(string mobile, string receiptNo, string receiptId, bool includeLines, CancellationToken cancellationToken)
    {
        using var conn = _dbConnectionFactory.CreateConnection();
        dynamic? company = await conn.QueryFirstOrDefaultAsync<object>(new CommandDefinition("SELECT * FROM companyinfo LIMIT 1", cancellationToken: cancellationToken));
        if (!string.Equals(Convert.ToString(company?.whatsapp_enabled)?.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
        {
            return new ReceiptDeliveryResult { ErrorMessage = "WhatsApp is not enabled in System Parameters." };
        }

        var config = new WhatsAppGatewayConfig
        {
            Enabled = true,
            Provider = company?.whatsapp_provider?.ToString() ?? "GENERIC_HTTP",
            ApiUrl = company?.whatsapp_api_url?.ToString() ?? "",
            ApiToken = company?.whatsapp_api_token?.ToString() ?? "",
            PhoneNumberId = company?.whatsapp_phone_number_id?.ToString() ?? "",
            BusinessAccountId = company?.whatsapp_business_account_id?.ToString() ?? ""
        };

        var text = await BuildReceiptTextAsync(conn, receiptNo, receiptId, includeLines, Convert.ToString(company?.COMPANYNAME) ?? "");
        var sent = await _whatsAppGatewayService.SendMessageAsync(config, new WhatsAppSendRequest { RecipientPhone = mobile, MessageText = text });
        return new ReceiptDeliveryResult { Success = sent.Success, MessageId = sent.MessageId, ErrorMessage = sent.ErrorMessage, ResponseBody = sent.ResponsePayload };
    }

    public async Task<ReceiptDeliveryResult> SendEmailReceiptAsync(string email, string receiptNo, string receiptId, bool includeLines, CancellationToken cancellationToken)
    {
        using var conn = _dbConnectionFactory.CreateConnection();
        dynamic? company = await conn.QueryFirstOrDefaultAsync<object>(new CommandDefinition(
            "SELECT COMPANYNAME, MAILSERVER, MAILSERVERPORT, MAILSERVERSSL, MAILSERVERUSER, MAILSERVERPASS, emailaddress, compemail FROM companyinfo LIMIT 1", cancellationToken: cancellationToken));
        string host = Convert.ToString(company?.MAILSERVER) ?? "";
        if (string.IsNullOrWhiteSpace(host))
        {
            return new ReceiptDeliveryResult { ErrorMessage = "SMTP Mail Server host is not configured." };
        }

        string companyName = Convert.ToString(company?.COMPANYNAME) ?? "";
        var text = await BuildReceiptTextAsync(conn, receiptNo, receiptId, includeLines, companyName);
        try
        {
            await SmtpEmailHelper.SendEmailAsync(
                host,
                Convert.ToInt32(company?.MAILSERVERPORT ?? 0),
                string.Equals(Convert.ToString(company?.MAILSERVERSSL), "Y", StringComparison.OrdinalIgnoreCase),
                Convert.ToString(company?.MAILSERVERUSER) ?? "",
                Convert.ToString(company?.MAILSERVERPASS) ?? "",
                SmtpEmailHelper.ResolveFromAddress(Convert.ToString(company?.emailaddress), Convert.ToString(company?.compemail), Convert.ToString(company?.MAILSERVERUSER)),
                companyName,
                new[] { email },
                $"Receipt {receiptNo}",
                "<pre>" + WebUtility.HtmlEncode(text) + "</pre>");
            return new ReceiptDeliveryResult { Success = true };
        }
        catch (Exception ex)
        {
            return new ReceiptDeliveryResult { ErrorMessage = ex.Message };
        }
    }

    /// <summary>Receipt number, date and total, then (with includeLines) each item and payment.</summary>
    private static async Task<string> BuildReceiptTextAsync(System.Data.IDbConnection conn, string receiptNo, string receiptId, bool includeLines, string companyName)
    {
        var header = await conn.QueryFirstOrDefaultAsync(
            "SELECT receipt_date, total_amount, terminal_id FROM customer_receipt WHERE customer_receipt_id = @Id LIMIT 1", new { Id = receiptId });
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(companyName)) sb.AppendLine(companyName);
        sb.AppendLine($"Receipt {receiptNo}");
        if (header != null)
        {
            sb.AppendLine($"Date: {Convert.ToDateTime(header.receipt_date):yyyy-MM-dd HH:mm}");
        }

        if (includeLines)
        {
            var terminalNo = await conn.ExecuteScalarAsync<string?>(
                "SELECT t.terminal_no FROM customer_receipt cr JOIN terminal t ON cr.terminal_id = t.terminal_id WHERE cr.customer_receipt_id = @Id", new { Id = receiptId });
            var items = await conn.QueryAsync(
                "SELECT customer_receipt_items_name AS Name, qty AS Qty, total_amount AS Total FROM customer_receipt_items WHERE customer_receipt_no = @No AND terminal_no = @Terminal ORDER BY customer_receipt_items_id",
                new { No = receiptNo, Terminal = terminalNo });
            foreach (var item in items)
            {
                sb.AppendLine($"{item.Qty} x {item.Name}  {Convert.ToDecimal(item.Total):N2}");
            }
            var payments = await conn.QueryAsync(
                "SELECT payment_type AS Type, payment_amount AS Amount FROM customer_receipt_payment WHERE customer_receipt_no = @No AND terminal_no = @Terminal ORDER BY customer_receipt_payment_id",
                new { No = receiptNo, Terminal = terminalNo });
            foreach (var payment in payments)
            {
                sb.AppendLine($"Paid {payment.Type}  {Convert.ToDecimal(payment.Amount):N2}");
            }
        }

        if (header != null)
        {
            sb.AppendLine($"Total: {Convert.ToDecimal(header.total_amount):N2}");
        }
        return sb.ToString();
    }
}
