/*
 * Exposes the HTTP endpoints for a Telegram bot kept per company database: saving and testing its
 * settings, managing its webhook, building deep links and PNG QR codes for loads, diesel orders,
 * washbays and truck cabs, dispatching those records to chats, pairing staff users with chat IDs,
 * and receiving Telegram updates. Each action hands its work to the injected ITelegramBotService
 * and only validates a few inputs and shapes the HTTP response. Every action except the webhook
 * listener and the documents redirect first chooses a company database through ResolveCompanyDb,
 * which tries the query value, then two headers, then a user claim.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// With two Route attributes, each action answers under both prefixes: GET api/telegram/settings
/// and GET api/TelegramWebhook/settings reach the same method, because [controller] becomes the
/// class name minus its Controller suffix.
/// </summary>
[ApiController]
[Route("api/telegram")]
[Route("api/[controller]")]
public class TelegramWebhookController : ControllerBase
{
    private readonly ITelegramBotService _telegramBotService;
    private readonly ILogger<TelegramWebhookController> _logger;

    public TelegramWebhookController(
        ITelegramBotService telegramBotService,
        ILogger<TelegramWebhookController> logger)
    {
        _telegramBotService = telegramBotService;
        _logger = logger;
    }

    /// <summary>
    /// Picks the company database by precedence: query value, X-Company-Database header,
    /// X-Company-Db header, CompanyDb claim, then an empty string. The literal texts "null" and
    /// "undefined" in any letter case count as absent. Example: companyDb "undefined" with header
    /// X-Company-Db " db1 " skips the query value and returns "db1" after trimming.
    /// </summary>
    private string ResolveCompanyDb(string? companyDb)
    {
        if (!string.IsNullOrWhiteSpace(companyDb) &&
            !companyDb.Equals("null", StringComparison.OrdinalIgnoreCase) &&
            !companyDb.Equals("undefined", StringComparison.OrdinalIgnoreCase))
        {
            return companyDb.Trim();
        }

        // The second header is read only when the first is missing entirely; a present but blank
        // X-Company-Database gives "", so ?? keeps it, the blank test below fails, and
        // X-Company-Db is never consulted.
        var headerCompanyDb = Request.Headers["X-Company-Database"].FirstOrDefault() ??
                              Request.Headers["X-Company-Db"].FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(headerCompanyDb))
        {
            return headerCompanyDb.Trim();
        }

        // With no CompanyDb claim on the user, as on a request that is not signed in, this is null
        // and resolution falls through to the empty string.
        var claimCompanyDb = User?.FindFirst("CompanyDb")?.Value;
        if (!string.IsNullOrWhiteSpace(claimCompanyDb))
        {
            return claimCompanyDb.Trim();
        }

        // An empty string rather than null, so every service call gets a non-null name; what an
        // empty name means is left to the service.
        return string.Empty;
    }

    // --- CONFIGURATION ENDPOINTS ---

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings([FromQuery] string? companyDb = null)
    {
        var settings = await _telegramBotService.GetSettingsAsync(ResolveCompanyDb(companyDb));
        return Ok(settings);
    }

    [HttpPost("settings")]
    public async Task<IActionResult> SaveSettings([FromBody] TelegramSettingsDto settings, [FromQuery] string? companyDb = null)
    {
        // A missing JSON body binds to null; it is rejected here before anything is saved.
        if (settings == null)
        {
            return BadRequest("Settings cannot be null.");
        }

        var success = await _telegramBotService.SaveSettingsAsync(settings, ResolveCompanyDb(companyDb));
        return Ok(new { success });
    }

        [HttpPost("test")]
        public async Task<IActionResult> TestConnection([FromQuery] string? botToken = null, [FromQuery] string? companyDb = null)
        {
            // A missing botToken is passed on as null, leaving the service to decide which token
            // is tested.
            var result = await _telegramBotService.TestBotConnectionAsync(botToken, ResolveCompanyDb(companyDb));
            return Ok(result);
        }

    // --- WEBHOOK MANAGEMENT ---

    [HttpGet("webhook-info")]
        public async Task<IActionResult> GetWebhookInfo([FromQuery] string? botToken = null, [FromQuery] string? companyDb = null)
        {
            var info = await _telegramBotService.GetWebhookInfoAsync(botToken, ResolveCompanyDb(companyDb));
            return Ok(info);
        }

    /// <summary>
    /// Request body for webhook registration; the empty default means a body without WebhookBaseUrl
    /// fails the check below just as a missing body does.
    /// </summary>
    public class RegisterWebhookRequest
    {
        public string WebhookBaseUrl { get; set; } = string.Empty;
    }

    [HttpPost("register-webhook")]
    public async Task<IActionResult> RegisterWebhook(
        [FromBody] RegisterWebhookRequest request,
        [FromQuery] string? companyDb = null)
    {
        // request?. covers both a missing body and a blank URL, so request is known to be non-null
        // on the line that calls the service.
        if (string.IsNullOrWhiteSpace(request?.WebhookBaseUrl))
        {
            return BadRequest("WebhookBaseUrl is required (e.g. https://api.fleetops.example).");
        }

        var success = await _telegramBotService.RegisterWebhookAsync(request.WebhookBaseUrl, ResolveCompanyDb(companyDb));
        return Ok(new { success });
    }

    [HttpPost("delete-webhook")]
    public async Task<IActionResult> DeleteWebhook([FromQuery] string? companyDb = null)
    {
        var success = await _telegramBotService.DeleteWebhookAsync(ResolveCompanyDb(companyDb));
        return Ok(new { success });
    }

    // --- DISPATCH & DEEP LINKS ---

    [HttpGet("loads/{loadconNo}/link")]
    public async Task<IActionResult> GetLoadLink(int loadconNo, [FromQuery] string? companyDb = null)
    {
        var deepLink = await _telegramBotService.GetLoadDeepLinkAsync(ResolveCompanyDb(companyDb), loadconNo);
        // The response echoes the route number next to the link so the caller can match the two.
        return Ok(new { loadconNo, deepLink });
    }

    [HttpPost("loads/{loadconNo}/dispatch")]
    public async Task<IActionResult> DispatchLoad(int loadconNo, [FromQuery] string? companyDb = null)
    {
        var result = await _telegramBotService.DispatchLoadAsync(ResolveCompanyDb(companyDb), loadconNo);
        return Ok(result);
    }

        // --- DIESEL / FUEL ORDER ENDPOINTS ---

        [HttpGet("diesel/{orderNo}/link")]
        public async Task<IActionResult> GetDieselLink(int orderNo, [FromQuery] string? companyDb = null)
        {
            var deepLink = await _telegramBotService.GetFuelOrderDeepLinkAsync(ResolveCompanyDb(companyDb), orderNo);
            return Ok(new { orderNo, deepLink });
        }

        [HttpPost("diesel/{orderNo}/dispatch")]
        public async Task<IActionResult> DispatchDiesel(int orderNo, [FromQuery] string? companyDb = null)
        {
            var result = await _telegramBotService.DispatchFuelOrderAsync(ResolveCompanyDb(companyDb), orderNo, null);
            return Ok(result);
        }

        [HttpPost("diesel/{orderNo}/dispatch-controllers")]
        public async Task<IActionResult> DispatchDieselControllers(int orderNo, [FromQuery] string? companyDb = null)
        {
            var result = await _telegramBotService.DispatchFuelOrderToControllersAsync(ResolveCompanyDb(companyDb), orderNo);
            return Ok(result);
        }

        [HttpPost("diesel/{orderNo}/dispatch-tfn-failure-controllers")]
        public async Task<IActionResult> DispatchDieselTfnFailureControllers(int orderNo, [FromQuery] string? companyDb = null, [FromQuery] string? errorMessage = null)
        {
            // errorMessage comes from the query and is null when not supplied; it is passed on
            // unchanged.
            var result = await _telegramBotService.DispatchTfnFailureToControllersAsync(ResolveCompanyDb(companyDb), orderNo, errorMessage);
            return Ok(result);
        }

        [HttpPost("diesel/{orderNo}/dispatch-tfn-failure-driver")]
        public async Task<IActionResult> DispatchDieselTfnFailureDriver(int orderNo, [FromQuery] string? companyDb = null, [FromQuery] string? errorMessage = null)
        {
            var result = await _telegramBotService.DispatchTfnFailureToDriverAsync(ResolveCompanyDb(companyDb), orderNo, errorMessage);
            return Ok(result);
        }

        /// <summary>
        /// No service call and no company lookup: answers with a 302 redirect to the relative path
        /// /api/diesel/{orderNo}/documents, and neither companyDb nor any other query value is
        /// carried over.
        /// </summary>
        [HttpGet("diesel/{orderNo}/documents")]
        public IActionResult GetTelegramDieselDocuments(int orderNo)
        {
            // Redirect to the primary DieselController documents link
            return Redirect($"/api/diesel/{orderNo}/documents");
        }

        // --- WASHBAY ORDER ENDPOINTS ---

        [HttpGet("washbays/{orderNo}/link")]
        public async Task<IActionResult> GetWashbayLink(int orderNo, [FromQuery] string? companyDb = null)
        {
            var deepLink = await _telegramBotService.GetWashbayOrderDeepLinkAsync(ResolveCompanyDb(companyDb), orderNo);
            return Ok(new { orderNo, deepLink });
        }

        /// <summary>
        /// AllowAnonymous exempts this image from authorization, so the company usually comes from
        /// the query or a header rather than a claim. A null or zero-length result gives 204 No
        /// Content instead of an empty PNG.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("washbays/{orderNo}/qr-image")]
        public async Task<IActionResult> GetWashbayQrImage(int orderNo, [FromQuery] string? companyDb = null)
        {
            var pngBytes = await _telegramBotService.GenerateWashbayQrImageAsync(ResolveCompanyDb(companyDb), orderNo);
            if (pngBytes == null || pngBytes.Length == 0)
            {
                return NoContent();
            }

            return File(pngBytes, "image/png");
        }

        [HttpPost("washbays/{orderNo}/dispatch-controllers")]
        public async Task<IActionResult> DispatchWashbayControllers(int orderNo, [FromQuery] string? companyDb = null)
        {
            var result = await _telegramBotService.DispatchWashbayOrderToControllersAsync(ResolveCompanyDb(companyDb), orderNo);
            return Ok(result);
        }

        [HttpPost("washbays/{orderNo}/dispatch")]
        public async Task<IActionResult> DispatchWashbay(int orderNo, [FromQuery] string? companyDb = null, [FromQuery] long? targetChatId = null)
        {
            // targetChatId is optional; when absent the service receives null and chooses the
            // recipient itself.
            var result = await _telegramBotService.DispatchWashbayOrderAsync(ResolveCompanyDb(companyDb), orderNo, targetChatId);
            return Ok(result);
        }

        // --- USER & DRIVER ASSIGNMENT ENDPOINTS ---

        [HttpGet("staff-users")]
        public async Task<IActionResult> GetStaffUsers([FromQuery] string? companyDb = null)
        {
            var users = await _telegramBotService.GetStaffUsersAsync(ResolveCompanyDb(companyDb));
            return Ok(users);
        }

        [HttpPost("staff-users/{userCode}/pair")]
        public async Task<IActionResult> PairStaffUser(string userCode, [FromBody] TelegramPairUserRequest request, [FromQuery] string? companyDb = null)
        {
            // ChatId 0 is treated as not supplied; any nonzero value, negative ones included, is
            // accepted, and Username is passed on as given, possibly null.
            if (request == null || request.ChatId == 0)
            {
                return BadRequest("Valid ChatId is required.");
            }

            var success = await _telegramBotService.PairUserChatIdAsync(ResolveCompanyDb(companyDb), userCode, request.ChatId, request.Username);
            // The response repeats the user code and chat ID so the caller can confirm which
            // pairing was attempted.
            return Ok(new { success, userCode, chatId = request.ChatId });
        }

        // --- TRUCK CAB SESSION ENDPOINTS ---

        [HttpGet("trucks/{regno}/qr-link")]
        public async Task<IActionResult> GetTruckQrLink(string regno, [FromQuery] string? companyDb = null)
        {
            var deepLink = await _telegramBotService.GetTruckCabQrDeepLinkAsync(ResolveCompanyDb(companyDb), regno);
            return Ok(new { regno, deepLink });
        }

        /// <summary>
        /// Same anonymous QR pattern as the washbay image: empty or null bytes become 204,
        /// otherwise the bytes are served as image/png.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("loads/{loadconNo}/qr-image")]
        public async Task<IActionResult> GetLoadQrImage(int loadconNo, [FromQuery] string? companyDb = null)
        {
            var pngBytes = await _telegramBotService.GenerateLoadQrImageAsync(ResolveCompanyDb(companyDb), loadconNo);
            if (pngBytes == null || pngBytes.Length == 0)
            {
                return NoContent();
            }

            return File(pngBytes, "image/png");
        }

        [AllowAnonymous]
        [HttpGet("diesel/{orderNo}/qr-image")]
        public async Task<IActionResult> GetDieselQrImage(int orderNo, [FromQuery] string? companyDb = null)
        {
            var pngBytes = await _telegramBotService.GenerateDieselQrImageAsync(ResolveCompanyDb(companyDb), orderNo);
            if (pngBytes == null || pngBytes.Length == 0)
            {
                return NoContent();
            }

            return File(pngBytes, "image/png");
        }

        [AllowAnonymous]
        [HttpGet("trucks/{regno}/qr-image")]
        public async Task<IActionResult> GetTruckQrImage(string regno, [FromQuery] string? companyDb = null)
        {
            var pngBytes = await _telegramBotService.GenerateTruckCabQrImageAsync(ResolveCompanyDb(companyDb), regno);
            if (pngBytes == null || pngBytes.Length == 0)
            {
                return NoContent();
            }

            return File(pngBytes, "image/png");
        }

        [HttpGet("trucks/{regno}/session")]
        public async Task<IActionResult> GetTruckCabSession(string regno, [FromQuery] string? companyDb = null)
        {
            var session = await _telegramBotService.GetTruckCabSessionAsync(ResolveCompanyDb(companyDb), regno);
            // A null session becomes 404 with a message naming the registration, rather than a 200
            // with an empty body.
            if (session == null)
            {
                return NotFound(new { message = $"No active Telegram session found for truck {regno}." });
            }

            return Ok(session);
        }

        [HttpPost("trucks/{regno}/signout")]
        public async Task<IActionResult> SignOutTruckCab(string regno, [FromBody] TelegramTruckSignOutRequest? request = null, [FromQuery] string? companyDb = null)
        {
            // The body is optional; without one, Reason reaches the service as null.
            var success = await _telegramBotService.SignOutTruckCabAsync(ResolveCompanyDb(companyDb), regno, request?.Reason);
            // Both outcomes return 200; only the success flag and the message text tell a
            // completed sign-out from finding no active session.
            return Ok(new { success, regno, message = success ? "Driver signed out successfully." : "No active driver session found to sign out." });
        }

        // --- WEBHOOK LISTENER ---

        [HttpPost("webhook/{companyDb?}")]
        public async Task<IActionResult> ReceiveWebhook(
            [FromRoute] string? companyDb,
            [FromBody] TelegramUpdate? update,
            [FromHeader(Name = "X-Telegram-Bot-Api-Secret-Token")] string? secretToken)
        {
            try
            {
                // An update body that is missing or does not bind yields 200 without calling the
                // service.
                if (update == null)
                {
                    return Ok();
                }

                // "DEFAULT" only fills the log line; the service still receives null for
                // companyDb.
                _logger.LogInformation("Incoming Telegram webhook received for company: {CompanyDb}, UpdateId: {UpdateId}",
                    companyDb ?? "DEFAULT", update.UpdateId);

                await _telegramBotService.ProcessWebhookUpdateAsync(companyDb, update, secretToken);
                return Ok();
            }
            catch (Exception ex)
            {
                // Any exception from processing is logged and the request still ends with 200, so
                // the sender never receives an error status from this endpoint.
                _logger.LogError(ex, "Error processing incoming Telegram webhook update for {CompanyDb}", companyDb);
                return Ok();
            }
        }
    }
