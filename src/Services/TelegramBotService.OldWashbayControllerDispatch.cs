/*
 * Sends a washbay order to a Telegram chat: the order is loaded from the company database, turned
 * into a message plus a QR code of its number, and posted with that company's bot token and chat
 * id; the send outcome becomes the returned dispatch result.
 */
using System.Net.Http.Json;
using Dapper;
using MySqlConnector;
using QRCoder;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TelegramBotService : ITelegramBotService
{
    public async Task<TelegramDispatchResult> DispatchWashbayOrderToControllersAsync(string companyDb, int orderNo)
    {
        var settings = BuildSettings(companyDb);
        var orderData = await GetOrderDataAsync(companyDb, orderNo);
        // A missing order returns before anything is sent.
        if (orderData == null)
        {
            return new TelegramDispatchResult
            {
                Success = false,
                Error = "Order not found in washbay_jobs"
            };
        }

        var message = BuildTelegramMessage(orderData);
        var qrCode = GenerateQRCode(orderNo);
        
        var (success, sendError) = await SendTelegramMessageAsync(
            settings.BotToken,
            settings.ChatId,
            message,
            qrCode
        );

        // Ok and Success both mirror the send; on failure Message repeats the send error.
        return new TelegramDispatchResult
        {
            Ok = success,
            Success = success,
            CompanyDb = settings.CompanyDb,
            OrderNo = orderNo,
            OrderData = orderData,
            Message = success ? "Telegram message sent" : sendError,
            Error = success ? null : sendError
        };
    }
}
