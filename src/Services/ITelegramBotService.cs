using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Telegram bot settings, webhooks, deep links, QR codes and order dispatch for each company
/// database.
/// </summary>
public interface ITelegramBotService
{
    /// <summary>
    /// A null company database leaves the choice of database to the implementation.
    /// </summary>
    Task<TelegramSettingsDto> GetSettingsAsync(string? companyDb = null);
    Task<bool> SaveSettingsAsync(TelegramSettingsDto settings, string? companyDb = null);
    /// <summary>
    /// A token passed here is tested instead of the saved one, so a token can be checked before it
    /// is saved.
    /// </summary>
    Task<TelegramTestResult> TestBotConnectionAsync(string? botToken = null, string? companyDb = null);
    Task<TelegramWebhookInfoResult> GetWebhookInfoAsync(string? botToken = null, string? companyDb = null);
    /// <summary>
    /// Takes a base URL; the full webhook path is built by the implementation.
    /// </summary>
    Task<bool> RegisterWebhookAsync(string webhookBaseUrl, string? companyDb = null);
    Task<bool> DeleteWebhookAsync(string? companyDb = null);

    // Deep links, QR Codes, Truck Cab, Dispatch System
    Task<string?> GetLoadDeepLinkAsync(string companyDb, int loadconNo);
    /// <summary>
    /// Deep links and QR images come back null when no link can be built.
    /// </summary>
    Task<string?> GetFuelOrderDeepLinkAsync(string companyDb, int orderNo);
    Task<string?> GetTruckCabQrDeepLinkAsync(string companyDb, string regno);
    Task<byte[]?> GenerateTruckCabQrImageAsync(string companyDb, string regno);
    /// <summary>
    /// Generates a PNG QR code image for a load deep link.
    /// </summary>
    Task<byte[]?> GenerateLoadQrImageAsync(string companyDb, int loadconNo);
    /// <summary>
    /// Generates a PNG QR code image for a Diesel Order deep link.
    /// </summary>
    Task<byte[]?> GenerateDieselQrImageAsync(string companyDb, int orderNo);
    /// <summary>
    /// Gets a deep link to open a specific Washbay order in the Telegram bot.
    /// </summary>
    Task<string?> GetWashbayOrderDeepLinkAsync(string companyDb, int orderNo);
    /// <summary>
    /// Generates a PNG QR code image for a Washbay order deep link.
    /// </summary>
    Task<byte[]?> GenerateWashbayQrImageAsync(string companyDb, int orderNo);
    /// <summary>
    /// The pairing link ties a staff user to the Telegram chat that opens it.
    /// </summary>
    Task<string?> GetUserPairingDeepLinkAsync(string companyDb, string userCode);
    Task<TelegramTruckSessionDto?> GetTruckCabSessionAsync(string companyDb, string regno);
    Task<bool> SignOutTruckCabAsync(string companyDb, string regno, string? reason = null);
    /// <summary>
    /// Dispatch methods report their outcome in a result object.
    /// </summary>
    Task<TelegramDispatchResult> DispatchLoadAsync(string companyDb, int loadconNo);
    /// <summary>
    /// A null chat id leaves the target chat to the implementation.
    /// </summary>
    Task<TelegramDispatchResult> DispatchFuelOrderAsync(string companyDb, int orderNo, long? targetChatId = null);
    /// <summary>
    /// Sends to the order's controllers instead of a single chat.
    /// </summary>
    Task<TelegramDispatchResult> DispatchFuelOrderToControllersAsync(string companyDb, int orderNo);
    /// <summary>
    /// Sends a TFN API failure notification for the order to its controllers.
    /// </summary>
    Task<TelegramDispatchResult> DispatchTfnFailureToControllersAsync(string companyDb, int orderNo, string? errorMessage = null);
    /// <summary>
    /// Sends a TFN API failure notification for the order to the driver.
    /// </summary>
    Task<TelegramDispatchResult> DispatchTfnFailureToDriverAsync(string companyDb, int orderNo, string? errorMessage = null, long? targetChatId = null);
    /// <summary>
    /// Dispatches a Washbay order message to the user who created it.
    /// </summary>
    Task<TelegramDispatchResult> DispatchWashbayOrderToCreatorAsync(string companyDb, int orderNo);
    /// <summary>
    /// Dispatches a Washbay order message to the controllers.
    /// </summary>
    Task<TelegramDispatchResult> DispatchWashbayOrderToControllersAsync(string companyDb, int orderNo);
    /// <summary>
    /// Dispatches a Washbay order message to a single target Telegram chat.
    /// </summary>
    Task<TelegramDispatchResult> DispatchWashbayOrderAsync(string companyDb, int orderNo, long? targetChatId = null);
    /// <summary>
    /// Sends a text, with an optional keyboard, to one chat; false when nothing was delivered.
    /// </summary>
    Task<bool> SendMessageAsync(string botToken, long chatId, string text, object? replyMarkup = null);

    // Staff User & Chat ID management
    Task<List<TelegramUserStaffDto>> GetStaffUsersAsync(string? companyDb = null);
    /// <summary>
    /// Stores the chat id and username against the user code.
    /// </summary>
    Task<bool> PairUserChatIdAsync(string companyDb, string userCode, long chatId, string username);
    /// <summary>
    /// Links a Telegram chat to a user found by phone number.
    /// </summary>
    Task<bool> LinkUserTelegramByPhoneAsync(string companyDb, string phoneNumber, long chatId, string? username, string? firstName, string? lastName);

    // Webhook processing
    Task<bool> ProcessWebhookUpdateAsync(string companyDb, TelegramUpdate update, string? secretHeader);

    // ─── Telegram Bot API File Downloads ─────────────────────────────
    /// <summary>
    /// Downloads a Telegram file by its file_id.
    /// </summary>
    Task<byte[]> DownloadFileByIdAsync(string fileId, string? companyDb = null);
}
