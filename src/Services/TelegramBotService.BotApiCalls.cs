/*
 * Sends text, photos and callback answers through the Telegram Bot API, downloads files by id, and
 * renders fuel-order message text from templates. Each call builds its URL from TelegramApiBase
 * and the bot token and posts through the shared _httpClient. Failures and exceptions are logged
 * and returned as false or null rather than thrown. Text and photo sends try Markdown first and
 * can retry once without a parse mode. A file download first resolves the bot token for the given
 * company database, then asks getFile for a path and fetches the bytes from that path.
 */
using Talnomex.Dashboard.Backend.Models;
using System.Text;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Returns true if either the Markdown attempt or the plain-text retry succeeds, so a true
        /// result does not tell the caller which formatting was used.
        /// </summary>
        public async Task<bool> SendMessageAsync(string botToken, long chatId, string text, object? replyMarkup = null)
        {
            // A blank token or a chat id of zero returns false before any request is made.
            if (string.IsNullOrWhiteSpace(botToken) || chatId == 0) return false;
            try
            {
                var url = $"{TelegramApiBase}/bot{botToken}/sendMessage";
                // Only the payload's text is sent with Markdown. The reply markup object is
                // serialized into the JSON body with _jsonOptions.
                var payload = new { chat_id = chatId, text, parse_mode = "Markdown", reply_markup = replyMarkup };
                var content = new StringContent(JsonSerializer.Serialize(payload, _jsonOptions), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(url, content);
                
                // Any non-success status leads to the plain-text retry, not only Markdown parse
                // errors. SendPhotoAsync, by contrast, retries only on a parse error.
                if (!response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("Telegram sendMessage failed for chat {ChatId}: HTTP {Code} {Body}. Retrying plain text...", chatId, response.StatusCode, responseBody);
                    
                    // Retry as plain text without Markdown
                    var fallbackPayload = new { chat_id = chatId, text = StripMarkdownForPlainText(text), reply_markup = replyMarkup };
                    // The fallback payload leaves out parse_mode, so Telegram treats the stripped
                    // text as plain text. The same reply markup is kept.
                    var fallbackContent = new StringContent(JsonSerializer.Serialize(fallbackPayload, _jsonOptions), Encoding.UTF8, "application/json");
                    var fallbackResponse = await _httpClient.PostAsync(url, fallbackContent);
                    // The first failure was logged as a warning. Only a second failure is logged
                    // as an error and returns false.
                    if (!fallbackResponse.IsSuccessStatusCode)
                    {
                        var fallbackError = await fallbackResponse.Content.ReadAsStringAsync();
                        _logger.LogError("Telegram sendMessage plain text retry failed for chat {ChatId}: {Error}", chatId, fallbackError);
                        return false;
                    }
                    return true;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from either request, including the retry, end here as a logged
                // warning and a false result.
                _logger.LogWarning(ex, "Failed to send Telegram message to chat {ChatId}", chatId);
                return false;
            }
        }

        /// <summary>
        /// Removes asterisks, backticks and tildes and turns underscores into spaces, so "*Reg_No*"
        /// becomes "Reg No". Null or empty input gives an empty string. Square brackets and other
        /// characters are left as they are.
        /// </summary>
        private static string StripMarkdownForPlainText(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Replace("*", "").Replace("`", "").Replace("_", " ").Replace("~", "");
        }

        private async Task<bool> SendPhotoAsync(string botToken, long chatId, byte[] photoBytes, string fileName, string caption, object? replyMarkup = null)
        {
            if (string.IsNullOrWhiteSpace(botToken) || photoBytes == null || photoBytes.Length == 0) return false;
            try
            {
                var url = $"{TelegramApiBase}/bot{botToken}/sendPhoto";
                // The using declaration disposes the form, together with the parts added to it,
                // when the method exits.
                using var formData = new MultipartFormDataContent();
                formData.Add(new StringContent(chatId.ToString()), "chat_id");
                if (!string.IsNullOrWhiteSpace(caption))
                {
                    // Captions are capped at 1024 characters by keeping 1021 and appending "...".
                    // A 1500-character caption is therefore sent as exactly 1024 characters, and a
                    // 1024-character caption is sent unchanged.
                    var safeCaption = caption.Length > 1024 ? caption.Substring(0, 1021) + "..." : caption;
                    formData.Add(new StringContent(safeCaption), "caption");
                    // parse_mode is added only when a caption is present, because without a
                    // caption there is nothing to parse.
                    formData.Add(new StringContent("Markdown"), "parse_mode");
                }
                if (replyMarkup != null)
                {
                    formData.Add(new StringContent(JsonSerializer.Serialize(replyMarkup, _jsonOptions)), "reply_markup");
                }

                var fileContent = new ByteArrayContent(photoBytes);
                // The part is always labelled image/png, whatever format the bytes actually hold.
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                formData.Add(fileContent, "photo", fileName);

                var response = await _httpClient.PostAsync(url, formData);
                if (!response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("Telegram sendPhoto failed for chat {ChatId}: HTTP {Code} {Body}", chatId, response.StatusCode, responseBody);
                    // Retry without parse_mode (in case caption contained invalid Markdown)
                    if (responseBody.Contains("can't parse entities", StringComparison.OrdinalIgnoreCase))
                    {
                        // The retry form repeats the chat id, the truncated caption, the reply
                        // markup and the photo part, and only parse_mode is left out.
                        using var retryForm = new MultipartFormDataContent();
                        retryForm.Add(new StringContent(chatId.ToString()), "chat_id");
                        if (!string.IsNullOrWhiteSpace(caption))
                        {
                            var safeCaption = caption.Length > 1024 ? caption.Substring(0, 1021) + "..." : caption;
                            retryForm.Add(new StringContent(safeCaption), "caption");
                        }
                        if (replyMarkup != null)
                        {
                            retryForm.Add(new StringContent(JsonSerializer.Serialize(replyMarkup, _jsonOptions)), "reply_markup");
                        }
                        var retryFile = new ByteArrayContent(photoBytes);
                        retryFile.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                        retryForm.Add(retryFile, "photo", fileName);
                        var retryResp = await _httpClient.PostAsync(url, retryForm);
                        // The retry's outcome is returned directly. Its response body is not read
                        // or logged.
                        return retryResp.IsSuccessStatusCode;
                    }
                    // Failures not caused by entity parsing, such as a bad chat id or an invalid
                    // file, are not retried.
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to send Telegram photo to chat {ChatId}", chatId);
                return false;
            }
        }

        /// <summary>
        /// Returns true once the POST completes, whatever HTTP status comes back. False comes only
        /// from the guard or an exception. The payload is serialized without _jsonOptions, so the
        /// snake_case property names are sent exactly as written.
        /// </summary>
        private async Task<bool> AnswerCallbackAsync(string botToken, string callbackId, string text)
        {
            if (string.IsNullOrWhiteSpace(botToken) || string.IsNullOrWhiteSpace(callbackId)) return false;
            try
            {
                var url = $"{TelegramApiBase}/bot{botToken}/answerCallbackQuery";
                var payload = new { callback_query_id = callbackId, text = text };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                await _httpClient.PostAsync(url, content);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// "MANUAL_DASHBOARD", matched without regard to case, is treated as having no Telegram
        /// file and returns null without any network call. Only the token is taken from the
        /// resolved credentials.
        /// </summary>
        public async Task<byte[]?> DownloadFileByIdAsync(string fileId, string? companyDb = null)
        {
            if (string.IsNullOrWhiteSpace(fileId) || string.Equals(fileId, "MANUAL_DASHBOARD", StringComparison.OrdinalIgnoreCase))
                return null;

            // companyDb may be null and is passed through as is to pick which bot's token is used.
            var (botToken, _, _) = await ResolveBotCredentialsAsync(companyDb);
            if (string.IsNullOrWhiteSpace(botToken)) return null;
            return await DownloadTelegramFileAsync(botToken, fileId);
        }

        private async Task<byte[]?> DownloadTelegramFileAsync(string botToken, string fileId)
        {
            try
            {
                // The file id is placed into the query string without encoding.
                var url = $"{TelegramApiBase}/bot{botToken}/getFile?file_id={fileId}";
                var response = await _httpClient.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();
                // The HTTP status is not checked here. Success is judged only by the Ok flag and
                // the file path in the deserialized body.
                var getFileResponse = JsonSerializer.Deserialize<TelegramApiResponse<TelegramFile>>(content, _jsonOptions);

                if (getFileResponse?.Ok != true || string.IsNullOrWhiteSpace(getFileResponse.Result?.FilePath))
                    return null;

                // The file is fetched from the separate /file/bot path, using the relative path
                // that getFile returned.
                var downloadUrl = $"{TelegramApiBase}/file/bot{botToken}/{getFileResponse.Result.FilePath}";
                // GetByteArrayAsync throws on a non-success status. The catch below turns that
                // into a logged error and a null result.
                return await _httpClient.GetByteArrayAsync(downloadUrl);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading file {FileId} from Telegram.", fileId);
                return null;
            }
        }

        /// <summary>
        /// Most parameters default to empty strings. Empty optional values fall back to other
        /// values inside the replacement chain, so callers can omit them.
        /// </summary>
        private string RenderFuelOrderTemplate(
            string templateType,
            string? customTemplate,
            string companyName,
            int orderNo,
            string orderDate,
            string orderTime,
            string regNo,
            string fleetNo,
            decimal litres,
            string depotName,
            string depotAddress,
            string depotContact,
            string googleMapsLink,
            string controllerName,
            string driverName,
            string pin,
            string externalOrderNo,
            string accessLink = "",
            string account = "",
            string customer = "",
            string tfnOrderNo = "",
            string virtualCode = "",
            string pastelRef = "",
            string xfuelsPin = "")
        {
            // The match is exact and case-sensitive, so "tfn" falls to the default template.
            // XFUELS and MELNEZO share one layout. CUSTOM uses the caller's template unless it is
            // blank, in which case a built-in one-line format is used.
            var baseTemplate = templateType switch
            {
                "RPS" => "Account : {Account}\nCustomer : {Customer}\nRPS Diesel Order : {TfnOrderNo}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "TFN" => "Account : {Account}\nCustomer : {Customer}\nTFN Diesel Order : {TfnOrderNo}\nVirtual Code : {VirtualCode}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "TFFL" => "Account : {Account}\nCustomer : {Customer}\nTFFL Diesel Order : {TfnOrderNo}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "TDN" => "Account : {Account}\nCustomer : {Customer}\nTDN Diesel Order : {Pin}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "BBSOFT" => "Account : {Account}\nCustomer : {Customer}\nBBSoft Diesel Order : {OrderNo}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "FUELU2" => "Account : {Account}\nCustomer : {Customer}\nFuelU 2 OTP : {Pin}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "DEPOTFLOW" => "Account : {Account}\nCustomer : {Customer}\nOTP : {Pin}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "TUNGSTEN" => "Account : {Account}\nCustomer : {Customer}\nCardless Code : {Pin}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "XFUELS" or "MELNEZO" => "Account : {Account}\nCustomer : {Customer}\nDiesel Order : {OrderNo}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}\nRef Order : {PastelRef}\nPin No : {XFuelsPinNo}",
                "PIN_VOUCHER" => "⛽ FUEL DISPENSING VOUCHER\nVIRTUAL PIN: *{Pin}*\nOrder Ref: #{OrderNo}\nVehicle: *{RegNo}* (Fleet: {FleetNo})\nLitres: *{Litres} L*\nDepot: {DepotName}\nDate: {OrderDate} {OrderTime}\nController: {ControllerName}\n⚠️ Present this PIN code or scan the attached QR code at the pump.",
                "NAVIGATION" => "⛽ DIESEL DISPATCH & DIRECTIONS\nOrder #{OrderNo} | {CompanyName}\nVehicle: {RegNo} | Litres: {Litres} L\n📍 Depot: {DepotName}\nAddress: {DepotAddress}\n🧭 Navigation: {GoogleMapsLink}\nContact: {DepotContact}\nRef PIN: {Pin}",
                "COMPACT" => "Fuel Order #{OrderNo}: {Litres}L for {RegNo} at {DepotName}. PIN: {Pin}. Date: {OrderDate}.",
                "CUSTOM" => !string.IsNullOrWhiteSpace(customTemplate) ? customTemplate : "DIESEL ORDER: #{OrderNo} | {RegNo} | {Litres}L at {DepotName}. PIN: {Pin}.",
                _ => "Account : {Account}\nCustomer : {Customer}\nDiesel Order : {ExternalOrderNo}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}"
            };

            // The replacements run in sequence over the growing string, so a substituted value
            // that itself contains a later placeholder, such as a customer of "{Pin}", is replaced
            // again. Placeholders not listed stay as literal text. Litres are formatted with
            // "0.00" in the current culture, so 45.5 becomes "45.50". For TfnOrderNo, a blank
            // tfnOrderNo and a blank externalOrderNo with orderNo 42 give "ORD/42". PastelRef
            // falls back to externalOrderNo and then to the order number. AccessLink appears in no
            // built-in template and reaches output only through custom templates.
            return baseTemplate
                .Replace("{CompanyName}", companyName).Replace("{Company}", companyName)
                // Account falls back to the company name.
                .Replace("{Account}", !string.IsNullOrWhiteSpace(account) ? account : companyName)
                .Replace("{account}", !string.IsNullOrWhiteSpace(account) ? account : companyName)
                // Customer falls back to the fleet number, then to the company name.
                .Replace("{Customer}", !string.IsNullOrWhiteSpace(customer)
                    ? customer
                    : (!string.IsNullOrWhiteSpace(fleetNo) ? fleetNo : companyName))
                .Replace("{customer}", !string.IsNullOrWhiteSpace(customer)
                    ? customer
                    : (!string.IsNullOrWhiteSpace(fleetNo) ? fleetNo : companyName))
                // TFN Order # falls back to the external order no, then to ORD/<order no>.
                .Replace("{TfnOrderNo}", !string.IsNullOrWhiteSpace(tfnOrderNo) ? tfnOrderNo : (!string.IsNullOrWhiteSpace(externalOrderNo) ? externalOrderNo : $"ORD/{orderNo}"))
                .Replace("{TFN Order #}", !string.IsNullOrWhiteSpace(tfnOrderNo) ? tfnOrderNo : (!string.IsNullOrWhiteSpace(externalOrderNo) ? externalOrderNo : $"ORD/{orderNo}"))
                .Replace("{VirtualCode}", !string.IsNullOrWhiteSpace(virtualCode) ? virtualCode : pin)
                .Replace("{Virtual Code}", !string.IsNullOrWhiteSpace(virtualCode) ? virtualCode : pin)
                .Replace("{OrderNo}", orderNo.ToString()).Replace("{Order #}", orderNo.ToString()).Replace("{order_number}", orderNo.ToString())
                .Replace("{Order Date}", orderDate).Replace("{OrderDate}", orderDate).Replace("{date}", orderDate)
                .Replace("{Order Time}", orderTime).Replace("{OrderTime}", orderTime)
                .Replace("{RegNo}", regNo).Replace("{Vehicle Reg}", regNo).Replace("{reg_number}", regNo)
                .Replace("{FleetNo}", fleetNo).Replace("{Fleet #}", fleetNo).Replace("{fleet_number}", fleetNo)
                .Replace("{DriverName}", driverName).Replace("{Driver Name}", driverName).Replace("{driver_name}", driverName)
                .Replace("{Litres}", litres.ToString("0.00")).Replace("{litres}", litres.ToString("0.00"))
                .Replace("{DepotName}", depotName).Replace("{Depot Name}", depotName).Replace("{depot_name}", depotName)
                .Replace("{Depot Address}", depotAddress).Replace("{DepotAddress}", depotAddress)
                .Replace("{Depot Contact}", depotContact).Replace("{DepotContact}", depotContact)
                .Replace("{GoogleMapsLink}", googleMapsLink).Replace("{Google Maps Link}", googleMapsLink)
                .Replace("{ControllerName}", controllerName)
                .Replace("{Pin}", pin).Replace("{PIN}", pin).Replace("{pin}", pin)
                .Replace("{PastelRef}", !string.IsNullOrWhiteSpace(pastelRef) ? pastelRef : (!string.IsNullOrWhiteSpace(externalOrderNo) ? externalOrderNo : orderNo.ToString()))
                .Replace("{XFuelsPinNo}", !string.IsNullOrWhiteSpace(xfuelsPin) ? xfuelsPin : pin)
                .Replace("{ExternalOrderNo}", !string.IsNullOrWhiteSpace(externalOrderNo) ? externalOrderNo : orderNo.ToString())
                .Replace("{AccessLink}", accessLink);
        }
    }
}
