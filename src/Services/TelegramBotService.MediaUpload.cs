/*
 * Handles a photo or document a driver sends to the Telegram bot. It resolves the bot token,
 * downloads the bytes, then tries a fixed chain of handlers in order: pre-trip inspection media,
 * the docket-photo step of a fuel confirmation, washbay slips, diesel slips, and last the
 * weighbridge or delivery document for the truck's open load. The first handler that matches
 * stores the file, updates its record and replies. Routing reads the chat's newest unexpired
 * telegram_user_states row, an order taken from _pendingFuelSlipOrders, and the caption. Gemini
 * extraction runs only when the LoadsFromDriver feature is enabled, and each scan is billed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Returns false only when no bot token resolves, the message has no file id, or the
        /// download yields no bytes. The pre-trip path returns whatever HandlePreTripMediaAsync
        /// reports, and every other handled path returns true. Because each section ends in an
        /// early return, the order of the sections decides which handler wins when several could
        /// apply.
        /// </summary>
        private async Task<bool> HandleMediaUploadAsync(string companyDb, TelegramMessage message)
        {
            // The chat id is the key for the truck session, the state rows and the pending
            // dropdown order read below.
            long chatId = message.Chat.Id;
            // An empty or whitespace companyDb falls back to the factory's default database name.
            // Every later query and credential lookup uses this value, except the pre-trip path,
            // which may switch to the database named in its state row.
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;

            var (botToken, _, _) = await ResolveBotCredentialsAsync(db);
            // Without a token the bot can neither download the file nor reply, so the message is
            // left unhandled.
            if (string.IsNullOrWhiteSpace(botToken)) return false;

            // Determine file details
            string fileId = string.Empty;
            // The name decides the stored file extension and is passed to Gemini. Photos get a
            // generated .jpg name, and documents keep Telegram's name or get a generated .pdf one.
            string fileName = "document.jpg";

            // A photo takes priority when both are present. Telegram lists one photo in several
            // sizes, and the sort on width times height keeps the largest. For example, among
            // 90x90 (8100), 320x320 (102400) and 1280x960 (1228800), the 1280x960 file id is used.
            if (message.Photo != null && message.Photo.Count > 0)
            {
                // Use the highest resolution photo
                var photoSize = message.Photo.OrderByDescending(p => p.Width * p.Height).First();
                fileId = photoSize.FileId;
                fileName = $"telegram_photo_{message.MessageId}.jpg";
            }
            else if (message.Document != null)
            {
                fileId = message.Document.FileId;
                // Telegram may omit a document's file name; the fallback embeds the message id so
                // each message gets its own name.
                fileName = message.Document.FileName ?? $"telegram_doc_{message.MessageId}.pdf";
            }

            // Neither a photo nor a document with an id was found, so there is nothing to store.
            if (string.IsNullOrWhiteSpace(fileId)) return false;

            // Download file bytes from Telegram
            var fileBytes = await DownloadTelegramFileAsync(botToken, fileId);
            // Either a null or an empty result makes the driver resend, and false is returned
            // before any state row is read or consumed.
            if (fileBytes == null || fileBytes.Length == 0)
            {
                await SendMessageAsync(botToken, chatId, "⚠️ Could not download uploaded document from Telegram servers. Please re-send.");
                return false;
            }

            // --- Pre-Trip Inspection media upload intercept ---
            using (var preConn = _dbConnectionFactory.CreateConnectionForDatabase(db))
            {
                // Table setup runs before the first read of telegram_user_states on this
                // connection.
                await EnsureTelegramUserStatesTableAsync(preConn);
                // Only the two pre-trip actions are considered, newest unexpired first. A pre-trip
                // state therefore wins over any fuel or washbay state the chat also holds. This
                // connection is disposed before the main one below is opened.
                var pretripMediaState = await preConn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT entity_id, state_action, company_db FROM telegram_user_states
                    WHERE chat_id = @ChatId AND expires_at > NOW() AND state_action IN ('PRETRIP_PHOTO', 'PRETRIP_DRIVER_AUTH')
                    ORDER BY created_at DESC LIMIT 1;", new { ChatId = chatId });

                if (pretripMediaState != null)
                {
                    // The state row may name a different company database from the one the message
                    // arrived on. That database and its own bot token then serve the whole
                    // pre-trip handling. A null company_db keeps the current database.
                    string targetDb = (string)(pretripMediaState.company_db ?? db);
                    var (pretripBotToken, _, _) = await ResolveBotCredentialsAsync(targetDb);
                    string stateAction = (string)pretripMediaState.state_action;
                    // A null entity id is passed on as an empty string rather than null.
                    string entityId = (string)(pretripMediaState.entity_id ?? "");
                    return await HandlePreTripMediaAsync(targetDb, pretripBotToken, chatId, fileId, fileBytes, stateAction, entityId, message);
                }
            }
            // --- end Pre-Trip Inspection media upload intercept ---

            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // Resolve session
            var session = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT regno, driver_name FROM telegram_truck_sessions WHERE telegram_chat_id = @ChatId",
                new { ChatId = chatId });

            // With no session row the registration is empty. Every lookup keyed on the truck then
            // finds nothing: the washbay fallback, the diesel truck queries and the open-load
            // search.
            string truckReg = session?.regno ?? string.Empty;
            // When the session has no driver name, the sender's first and last names are joined
            // and trimmed. A sender with only a first name gives just that name, and a missing
            // sender gives an empty string.
            string sessionDriverName = session?.driver_name ?? $"{message.From?.FirstName} {message.From?.LastName}".Trim();

            // Pick up an order selected from the dropdown, if any
            _pendingFuelSlipOrders.TryRemove(chatId, out int targetedOrderNo);

            // The dropdown choice was removed from _pendingFuelSlipOrders just above, so it
            // applies to this upload only; when none was pending, targetedOrderNo stays 0. The
            // state query below has no action filter, so it returns the chat's newest unexpired
            // state of any kind.
            await EnsureTelegramUserStatesTableAsync(conn);
            var userState = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT entity_id, state_action FROM telegram_user_states
                WHERE chat_id = @ChatId AND expires_at > NOW()
                ORDER BY created_at DESC LIMIT 1;", new { ChatId = chatId });

            bool isDocketPhotoUpload = false;
            string userCurrentState = "";

            // A dropdown selection wins. The state row is consulted for a fuel order only when no
            // order was picked and the row has an entity id.
            if (targetedOrderNo <= 0 && userState != null && userState.entity_id != null)
            {
                // Only actions starting with FUEL_ (any case) supply an order here. For example,
                // FUEL_SLIP with entity_id "5821" targets order 5821. A non-numeric entity_id
                // leaves 0, because TryParse writes 0 on failure.
                string stateAction = Convert.ToString(userState.state_action) ?? "";
                if (stateAction.StartsWith("FUEL_", StringComparison.OrdinalIgnoreCase))
                {
                    userCurrentState = stateAction;
                    int.TryParse(Convert.ToString(userState.entity_id), out targetedOrderNo);

                    // If uploading into AWAITING_DOCKET_PHOTO, this is the Step 2 upload!
                    if (stateAction.Equals("FUEL_CONFIRM_AWAITING_DOCKET_PHOTO", StringComparison.OrdinalIgnoreCase))
                    {
                        // The docket photo is the first of two fuel-confirmation photos. Its
                        // branch below stores the docket and moves the state on to the slip photo.
                        isDocketPhotoUpload = true;
                    }
                }
            }

            // userCurrentState is set only for FUEL_ actions, whereas this holds the newest
            // state's action of any kind. The washbay checks below read this value.
            string currentStateAction = Convert.ToString(userState?.state_action) ?? "";

            // Docket uploads get their own confirmation in their branch, so this interim
            // acknowledgement is sent only for the other uploads.
            if (!isDocketPhotoUpload)
            {
                // WASHBAY_SLIP is matched exactly. A FUEL_ action containing SLIP, such as
                // FUEL_SLIP or FUEL_CONFIRM_AWAITING_SLIP_PHOTO, gets the fuel-slip wording, and
                // anything else gets the generic message.
                var stateDisplay = currentStateAction.Equals("WASHBAY_SLIP", StringComparison.OrdinalIgnoreCase) 
                    ? "🧼 Washbay docket received! Storing and linking to order..." 
                    : (userCurrentState.Contains("SLIP", StringComparison.OrdinalIgnoreCase)
                        ? "🔍 Fuel pump slip received! Analyzing slip data..."
                        : "🔍 Document received! AI is analyzing document data...");
                await SendMessageAsync(botToken, chatId, stateDisplay);
            }

            // --- AWAITING_DOCKET_PHOTO PATH (e.g. Tank360 screenshot, Docket) ---
            if (isDocketPhotoUpload && targetedOrderNo > 0)
            {
                // Save to wwwroot disk
                string fileExt = Path.GetExtension(fileName);
                // Only the listed extensions are kept; the check ignores case, but a kept
                // extension keeps its original case. For example, "scan.HEIC" gives ".heic", which
                // is not listed, so it is stored as ".jpg". A name with no extension also becomes
                // ".jpg".
                if (fileExt.ToLowerInvariant() is not (".jpg" or ".jpeg" or ".png" or ".pdf" or ".webp")) fileExt = ".jpg";
                // The name is docket_, the order number, the UTC time to the second, the first six
                // hex digits of a new GUID, then the extension. The GUID part keeps two uploads in
                // the same second from overwriting each other.
                string docketFileName = $"docket_{targetedOrderNo}_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0,6)}{fileExt}";
                // The file goes under wwwroot beside both the application base directory and the
                // working directory. Distinct writes it only once when the two paths are the same.
                var uploadPaths = new[]
                {
                    Path.Combine(AppContext.BaseDirectory, "wwwroot", "uploads", "diesel_slips", docketFileName),
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "diesel_slips", docketFileName)
                };
                foreach (var fullDiskPath in uploadPaths.Distinct())
                {
                    // Each write is tried on its own. A failure is only logged, so the other path
                    // and the database insert still proceed, and the bytes also go into file_data.
                    try
                    {
                        var dirPath = Path.GetDirectoryName(fullDiskPath);
                        if (!string.IsNullOrEmpty(dirPath)) Directory.CreateDirectory(dirPath);
                        await File.WriteAllBytesAsync(fullDiskPath, fileBytes);
                    }
                    catch (Exception diskEx)
                    {
                        _logger.LogWarning(diskEx, "Failed to write diesel docket to disk at {Path}", fullDiskPath);
                    }
                }
                // The web-relative path stored in the database mirrors the folder used under
                // wwwroot above.
                string relativeDocketPath = "/uploads/diesel_slips/" + docketFileName;

                // The MIME type comes from the normalised extension; .jpg, .jpeg and any other
                // value map to image/jpeg.
                string mimeType = fileExt.ToLowerInvariant() switch
                {
                    ".png" => "image/png",
                    ".pdf" => "application/pdf",
                    ".webp" => "image/webp",
                    _ => "image/jpeg"
                };

                // Insert into diesel_slips
                try
                {
                    try
                    {
                        // This adds the file_data column when it is absent. Any error from it is
                        // swallowed so that the insert below is still attempted.
                        await conn.ExecuteAsync("ALTER TABLE diesel_slips ADD COLUMN IF NOT EXISTS file_data LONGBLOB NULL;");
                    }
                    catch { }

                    // Docket rows carry the literal 'DOCKET_PHOTO' in extracted_docket and no
                    // extracted litres or odometer. Slip rows written later in this method fill
                    // those columns from Gemini.
                    await conn.ExecuteAsync(@"
                        INSERT INTO diesel_slips (
                            order_no, file_name, file_path, file_size, content_type,
                            telegram_file_id, telegram_chat_id, driver_name, uploaded_at,
                            extracted_docket, file_data
                        ) VALUES (
                            @OrderNo, @FileName, @FilePath, @FileSize, @ContentType,
                            @TelegramFileId, @TelegramChatId, @DriverName, NOW(),
                            'DOCKET_PHOTO', @FileData
                        );", new
                    {
                        OrderNo = targetedOrderNo,
                        FileName = docketFileName,
                        FilePath = relativeDocketPath,
                        FileSize = fileBytes.Length,
                        ContentType = mimeType,
                        TelegramFileId = fileId,
                        TelegramChatId = chatId,
                        DriverName = sessionDriverName,
                        FileData = fileBytes
                    });
                }
                catch (Exception insertEx)
                {
                    // An insert failure is only logged; the dieseltrans update and the state
                    // advance below still run.
                    _logger.LogWarning(insertEx, "Failed to insert docket into diesel_slips for Order #{OrderNo}", targetedOrderNo);
                }

                // Update dieseltrans externaldocket path column (legacy compatibility)
                try
                {
                    // This points externaldocket at the new file and adds one to the slip counter,
                    // treating NULL as 0. It does not set telegram_slip_uploaded, so the order
                    // still counts as awaiting a slip in the diesel lookups further down.
                    await conn.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET externaldocket = @DocketPath,
                            telegram_slip_count = COALESCE(telegram_slip_count, 0) + 1
                        WHERE ODERNO = @OrderNo;", new { DocketPath = relativeDocketPath, OrderNo = targetedOrderNo });
                }
                catch (Exception dieselEx)
                {
                    _logger.LogWarning(dieselEx, "Failed to update externaldocket on dieseltrans for Order #{OrderNo}", targetedOrderNo);
                }

                // Advance state to AWAITING_SLIP_PHOTO
                try
                {
                    // The WHERE on the old action makes this a no-op if the state has already
                    // moved on. On success the step gets a fresh four-hour expiry from now. The
                    // next photo then has a FUEL_ action containing SLIP and carries the same
                    // entity_id order into the diesel path.
                    await conn.ExecuteAsync(@"
                        UPDATE telegram_user_states 
                        SET state_action = 'FUEL_CONFIRM_AWAITING_SLIP_PHOTO',
                            created_at = NOW(),
                            expires_at = DATE_ADD(NOW(), INTERVAL 4 HOUR)
                        WHERE chat_id = @ChatId AND state_action = 'FUEL_CONFIRM_AWAITING_DOCKET_PHOTO';", new { ChatId = chatId });
                }
                catch (Exception stateEx)
                {
                    _logger.LogWarning(stateEx, "Failed to update state to FUEL_CONFIRM_AWAITING_SLIP_PHOTO for chat {ChatId}", chatId);
                }

                await SendMessageAsync(botToken, chatId,
                    $"✅ *Docket Photo Uploaded for Order #{targetedOrderNo}!*\n\n" +
                    $"📸 Now, please take or attach a clear photo of the *Fuel Pump Slip / Receipt* to finish:");
                // The reply and return do not depend on the insert or updates above, because their
                // errors are only logged.
                return true;
            }

            // The caption is lowercased once, so every keyword test below uses lowercase literals;
            // a missing caption becomes "".
            var caption = (message.Caption ?? "").ToLowerInvariant();
            bool isWashbaySlipState = userState != null && currentStateAction.Equals("WASHBAY_SLIP", StringComparison.OrdinalIgnoreCase);
            // Washbay context comes from a WASHBAY_SLIP state or from a caption containing "wash",
            // which also covers "washbay" and "wash bay".
            var isWashbayContext = isWashbaySlipState || (!string.IsNullOrWhiteSpace(caption) && (caption.Contains("washbay") || caption.Contains("wash bay") || caption.Contains("wash")));
            int washbayOrderNo = 0;
            // A WASHBAY_SLIP state supplies the order through its entity_id. An unparsable id
            // leaves washbayOrderNo at 0, and the truck-based fallback below then picks the order.
            if (isWashbaySlipState)
            {
                string stateEntityId = Convert.ToString(userState.entity_id);
                if (int.TryParse(stateEntityId, out var stateWashbayOrderNo))
                    washbayOrderNo = stateWashbayOrderNo;
            }
            else if (isWashbayContext && !string.IsNullOrWhiteSpace(caption))
            {
                // Group 1 catches a number after a keyword and group 2 a bare #number. For
                // example, "washbay #45" gives group 1 "45", and "see #45" gives group 2 "45".
                var orderMatch = Regex.Match(caption, @"(?:washbay|wash|order)\s*#?\s*([0-9]+)|#([0-9]+)", RegexOptions.IgnoreCase);
                if (orderMatch.Success)
                {
                    var numStr = !string.IsNullOrEmpty(orderMatch.Groups[1].Value) ? orderMatch.Groups[1].Value : orderMatch.Groups[2].Value;
                    int.TryParse(numStr, out washbayOrderNo);
                }
            }

            // When no washbay order is found, the upload is not rejected; it continues on to the
            // fuel checks below.
            if (isWashbayContext || washbayOrderNo > 0)
            {
                dynamic washbaySession = null;
                // An explicit order number is tried first; the truck's newest open washbay order
                // is used only when that finds nothing.
                if (washbayOrderNo > 0)
                {
                    washbaySession = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT ORDERNO, HORSEREGNO, FLEETNO, DEPOTCODE, AMOUNT 
                        FROM washbaytrans 
                        WHERE ORDERNO = @OrderNo LIMIT 1;", new { OrderNo = washbayOrderNo });
                }
                // This fallback needs a truck session. It takes the newest washbay order for the
                // registration whose slip is not yet marked uploaded, ordered by date then order
                // number.
                if (washbaySession == null && isWashbayContext && !string.IsNullOrWhiteSpace(truckReg))
                {
                    washbaySession = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT ORDERNO, HORSEREGNO, FLEETNO, DEPOTCODE, AMOUNT 
                        FROM washbaytrans 
                        WHERE (HORSEREGNO = @RegNo OR @RegNo = '') 
                          AND (telegram_slip_uploaded != 'Y' OR telegram_slip_uploaded IS NULL)
                        ORDER BY ORDERDATE DESC, ORDERNO DESC LIMIT 1;", new { RegNo = truckReg });
                }

                if (washbaySession != null)
                {
                    int wOrderNo = Convert.ToInt32(washbaySession.ORDERNO);
                    string fileExt = Path.GetExtension(fileName);
                    if (fileExt.ToLowerInvariant() is not (".jpg" or ".jpeg" or ".png" or ".pdf" or ".webp")) fileExt = ".jpg";
                    // Washbay slips are named with a washbay_ prefix in their own folder. Unlike
                    // diesel slips, no bytes go to the database, so the file exists only on disk
                    // and as the path on washbaytrans.
                    string slipFileName = $"washbay_{wOrderNo}_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0,6)}{fileExt}";
                    var uploadPaths = new[]
                    {
                        Path.Combine(AppContext.BaseDirectory, "wwwroot", "uploads", "washbay_slips", slipFileName),
                        Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "washbay_slips", slipFileName)
                    };
                    foreach (var fullDiskPath in uploadPaths.Distinct())
                    {
                        try
                        {
                            var dirPath = Path.GetDirectoryName(fullDiskPath);
                            if (!string.IsNullOrEmpty(dirPath)) Directory.CreateDirectory(dirPath);
                            await File.WriteAllBytesAsync(fullDiskPath, fileBytes);
                        }
                        catch (Exception diskEx)
                        {
                            _logger.LogWarning(diskEx, "Failed to write washbay slip to disk at {Path}", fullDiskPath);
                        }
                    }
                    string relSlipPath = "/uploads/washbay_slips/" + slipFileName;

                    try
                    {
                        // Setting telegram_slip_uploaded to 'Y' removes this order from the truck
                        // fallback above on later uploads. The counter goes up by one, with NULL
                        // treated as 0.
                        await conn.ExecuteAsync(@"
                            UPDATE washbaytrans 
                            SET telegram_slip_path = @SlipPath,
                                telegram_slip_uploaded = 'Y',
                                telegram_slip_count = COALESCE(telegram_slip_count, 0) + 1
                            WHERE ORDERNO = @OrderNo;", new { SlipPath = relSlipPath, OrderNo = wOrderNo });
                    }
                    catch (Exception eUpdate) { _logger.LogWarning(eUpdate, "Could not update washbaytrans for order {OrderNo}", wOrderNo); }

                    try
                    {
                        // Deleting the WASHBAY_SLIP state stops the chat's next upload from being
                        // routed to washbay again. Errors here are ignored.
                        await conn.ExecuteAsync("DELETE FROM telegram_user_states WHERE chat_id = @ChatId AND state_action = 'WASHBAY_SLIP';", new { ChatId = chatId });
                    }
                    catch { }

                    var replyMsg = $"✅ *Washbay Order #{wOrderNo} Docket Received & Archived!*\n" +
                                   $"📄 Document stored and linked to Washbay Order #{wOrderNo}.\n" +
                                   $"• Image ready for controller audit.";
                    await SendMessageAsync(botToken, chatId, replyMsg);
                    return true;
                }
            }

            // If user didn't select an order from dropdown, allow them to specify order # via caption
            if (targetedOrderNo <= 0 && !string.IsNullOrWhiteSpace(caption))
            {
                // This is used only when neither the dropdown nor a FUEL_ state gave an order. For
                // "slip for #77", the first alternative fails because "for" follows the keyword,
                // so group 2 catches "77". For "fuel 310", group 1 gives "310".
                var fuelOrderMatch = Regex.Match(caption, @"(?:order|fuel|voucher|slip)\s*#?\s*([0-9]+)|#([0-9]+)", RegexOptions.IgnoreCase);
                if (fuelOrderMatch.Success)
                {
                    var fuelNumStr = !string.IsNullOrEmpty(fuelOrderMatch.Groups[1].Value) ? fuelOrderMatch.Groups[1].Value : fuelOrderMatch.Groups[2].Value;
                    int.TryParse(fuelNumStr, out targetedOrderNo);
                }
            }

            // --- DIESEL SLIP / FUEL DOCKET PATH ---
            bool isDieselContext = targetedOrderNo > 0 || caption.Contains("fuel") || caption.Contains("diesel") || caption.Contains("slip") || caption.Contains("docket") || caption.Contains("tank360") || caption.Contains("pump");

            // If user just uploaded a photo without explicit caption context, let's scan with Gemini to see if it matches a fuel slip!
            bool aiDriverEnabledEarly = await _geminiService.IsAiFeatureEnabledAsync(db, AiIngestionFeature.LoadsFromDriver);
            // Any order number or one of the keywords makes this a diesel upload. Otherwise, for a
            // chat with no truck session and AI enabled, the probe below asks Gemini whether the
            // image reads as a fuel slip.
            GeminiDieselSlipResult? dieselExt = null;
            bool loggedEarlyDieselProbe = false;
            if (!isDieselContext && string.IsNullOrWhiteSpace(truckReg) && aiDriverEnabledEarly)
            {
                var pre = await _geminiService.ExtractDieselSlipDataAsync(fileBytes, fileName);
                if (pre != null)
                {
                    // Any one of litres, docket number or depot name counts as a slip. The result
                    // is kept in dieselExt so the image is not scanned a second time later.
                    if (pre.Litres.HasValue || !string.IsNullOrWhiteSpace(pre.DocketNo) || !string.IsNullOrWhiteSpace(pre.DepotName))
                    {
                        isDieselContext = true;
                        dieselExt = pre;
                    }
                    else if (pre.UsedGeminiAi)
                    {
                        // A probe that used Gemini but found nothing is billed now as
                        // DieselSlipProbe, with no order. The flag stops the later billing call
                        // from logging the same scan again.
                        await _geminiService.LogScanBillingAsync(db, "DieselSlipProbe", fileName, null, pre.TokenCount, "TELEGRAM_DIESEL_SLIP", false, pre.PageCount, pre.PromptTokens, pre.OutputAndThinkingTokens, pre.ModelUsed, pre.UsedGeminiAi);
                        loggedEarlyDieselProbe = true;
                    }
                }
            }

            if (isDieselContext || (!string.IsNullOrWhiteSpace(truckReg) && (caption.Contains("diesel") || caption.Contains("fuel"))))
            {
                dynamic dieselSession = null;

                // Orders are searched in a fixed cascade: the explicit order number; the truck's
                // newest order without a slip; the truck's newest order of any kind; a litres
                // match; and a seven-day truck search. The first hit wins.
                if (targetedOrderNo > 0)
                {
                    dieselSession = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT ODERNO, HORSEREGNO, ORDERLITER, KWSORDER, ODOREADING
                        FROM dieseltrans 
                        WHERE ODERNO = @OrderNo LIMIT 1;", new { OrderNo = targetedOrderNo });
                }

                // Falling back to the truck's newest order of any kind means a second slip for an
                // already confirmed order still attaches to that order.
                if (dieselSession == null && !string.IsNullOrWhiteSpace(truckReg))
                {
                    dieselSession = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT ODERNO, HORSEREGNO, ORDERLITER, KWSORDER, ODOREADING
                        FROM dieseltrans 
                        WHERE HORSEREGNO = @RegNo
                          AND (telegram_slip_uploaded != 'Y' OR telegram_slip_uploaded IS NULL)
                        ORDER BY ORDERDATE DESC, ODERNO DESC LIMIT 1;", new { RegNo = truckReg });

                    if (dieselSession == null)
                    {
                        dieselSession = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT ODERNO, HORSEREGNO, ORDERLITER, KWSORDER, ODOREADING
                            FROM dieseltrans 
                            WHERE HORSEREGNO = @RegNo
                            ORDER BY ORDERDATE DESC, ODERNO DESC LIMIT 1;", new { RegNo = truckReg });
                    }
                }

                // This is used only when Gemini read a litres figure and nothing else matched. A
                // slip of 400 litres matches the newest order still awaiting a slip with 385 to
                // 415 litres ordered.
                if (dieselSession == null && dieselExt != null && dieselExt.Litres.HasValue)
                {
                    dieselSession = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT ODERNO, HORSEREGNO, ORDERLITER, KWSORDER, ODOREADING
                        FROM dieseltrans
                        WHERE (telegram_slip_uploaded != 'Y' OR telegram_slip_uploaded IS NULL)
                          AND ABS(ORDERLITER - @Litres) <= 15
                        ORDER BY ORDERDATE DESC, ODERNO DESC LIMIT 1;", new { Litres = dieselExt.Litres.Value });
                }

                // The last attempt is limited to orders from the past seven days and requires a
                // non-empty registration, so it returns nothing when the chat has no truck
                // session.
                if (dieselSession == null)
                {
                    dieselSession = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT ODERNO, HORSEREGNO, ORDERLITER, KWSORDER, ODOREADING
                        FROM dieseltrans
                        WHERE HORSEREGNO = @RegNo AND @RegNo != ''
                          AND (telegram_slip_uploaded != 'Y' OR telegram_slip_uploaded IS NULL)
                          AND ORDERDATE >= DATE_SUB(NOW(), INTERVAL 7 DAY)
                        ORDER BY ORDERDATE DESC, ODERNO DESC LIMIT 1;", new { RegNo = truckReg });
                }

                // When no order matched at all, the upload falls through to the load-document
                // handling below.
                if (dieselSession != null)
                {
                    int ORDERNO = Convert.ToInt32(dieselSession.ODERNO);
                    string fileExt = Path.GetExtension(fileName);
                    if (fileExt.ToLowerInvariant() is not (".jpg" or ".jpeg" or ".png" or ".pdf" or ".webp")) fileExt = ".jpg";
                    // Slips use a slip_ prefix in the same diesel_slips folder as docket photos.
                    string docketFileName = $"slip_{ORDERNO}_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0,6)}{fileExt}";

                    var uploadPaths = new[]
                    {
                        Path.Combine(AppContext.BaseDirectory, "wwwroot", "uploads", "diesel_slips", docketFileName),
                        Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "diesel_slips", docketFileName)
                    };
                    foreach (var fullDiskPath in uploadPaths.Distinct())
                    {
                        try
                        {
                            var dirPath = Path.GetDirectoryName(fullDiskPath);
                            if (!string.IsNullOrEmpty(dirPath)) Directory.CreateDirectory(dirPath);
                            await File.WriteAllBytesAsync(fullDiskPath, fileBytes);
                        }
                        catch (Exception diskEx)
                        {
                            _logger.LogWarning(diskEx, "Failed to write diesel slip to disk at {Path}", fullDiskPath);
                        }
                    }
                    string relPath = "/uploads/diesel_slips/" + docketFileName;

                    string mimeType = fileExt.ToLowerInvariant() switch
                    {
                        ".png" => "image/png",
                        ".pdf" => "application/pdf",
                        ".webp" => "image/webp",
                        _ => "image/jpeg"
                    };

                    // Trigger Gemini on slip image
                    if (dieselExt == null && aiDriverEnabledEarly)
                    {
                        // Gemini runs here only when the probe produced no result and AI is
                        // enabled for this database.
                        dieselExt = await _geminiService.ExtractDieselSlipDataAsync(fileBytes, fileName);
                    }
                    // The scan is billed against the matched order number, unless the probe
                    // already billed it.
                    if (dieselExt != null && dieselExt.UsedGeminiAi && !loggedEarlyDieselProbe)
                    {
                        await _geminiService.LogScanBillingAsync(db, "DieselSlip", fileName, ORDERNO, dieselExt.TokenCount, "TELEGRAM_DIESEL_SLIP", dieselExt.Success, dieselExt.PageCount, dieselExt.PromptTokens, dieselExt.OutputAndThinkingTokens, dieselExt.ModelUsed, dieselExt.UsedGeminiAi);
                    }

                    // Insert into diesel_slips
                    try
                    {
                        try
                        {
                            await conn.ExecuteAsync("ALTER TABLE diesel_slips ADD COLUMN IF NOT EXISTS file_data LONGBLOB NULL;");
                        }
                        catch { }

                        // file_name keeps the incoming name while file_path holds the generated
                        // one. The extracted columns are null when there is no Gemini result.
                        await conn.ExecuteAsync(@"
                            INSERT INTO diesel_slips (
                                order_no, file_name, file_path, file_size, content_type,
                                telegram_file_id, telegram_chat_id, driver_name, uploaded_at,
                                extracted_litres, extracted_odo, extracted_docket, extracted_depot, file_data
                            ) VALUES (
                                @OrderNo, @FileName, @FilePath, @FileSize, @ContentType,
                                @TelegramFileId, @TelegramChatId, @DriverName, NOW(),
                                @ExtractedLitres, @ExtractedOdo, @ExtractedDocket, @ExtractedDepot, @FileData
                            );", new
                        {
                            OrderNo = ORDERNO,
                            FileName = fileName,
                            FilePath = relPath,
                            FileSize = fileBytes.Length,
                            ContentType = mimeType,
                            TelegramFileId = fileId,
                            TelegramChatId = chatId,
                            DriverName = sessionDriverName,
                            ExtractedLitres = dieselExt?.Litres,
                            ExtractedOdo = dieselExt?.Odometer,
                            ExtractedDocket = dieselExt?.DocketNo,
                            ExtractedDepot = dieselExt?.DepotName,
                            FileData = fileBytes
                        });
                    }
                    catch (Exception insertEx)
                    {
                        // An insert failure is logged but does not stop the dieseltrans update
                        // that follows.
                        _logger.LogError(insertEx, "Error inserting into diesel_slips for Order #{OrderNo}", ORDERNO);
                    }

                    // Update dieseltrans
                    await conn.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET ODOREADING = CASE WHEN @Odo > 0 THEN @Odo ELSE ODOREADING END,
                            KWSORDER = CASE WHEN @Docket IS NOT NULL AND @Docket != '' THEN @Docket ELSE KWSORDER END,
                            CRCONFIRM = 'Y',
                            telegram_fuel_confirmed = 'Y',
                            INVOICELITERS = CASE WHEN @ExtractedLitres > 0 THEN @ExtractedLitres ELSE (CASE WHEN INVOICELITERS > 0 THEN INVOICELITERS ELSE ORDERLITER END) END,
                            INVOICEAMOUNT = CASE WHEN @ExtractedLitres > 0 THEN ROUND(@ExtractedLitres * DEPOTPRICE, 2) ELSE (CASE WHEN INVOICEAMOUNT > 0 THEN INVOICEAMOUNT ELSE ORDERAMOUNT END) END,
                            telegram_slip_path = @SlipPath,
                            telegram_slip_uploaded = 'Y',
                            telegram_slip_count = COALESCE(telegram_slip_count, 0) + 1
                        WHERE ODERNO = @OrderNo;", new
                    {
                        Odo = dieselExt?.Odometer ?? 0,
                        Docket = dieselExt?.DocketNo,
                        ExtractedLitres = dieselExt?.Litres ?? 0m,
                        SlipPath = relPath,
                        OrderNo = ORDERNO
                    });

                    // Clear any fuel slip/confirm state completely
                    try
                    {
                        // The unwrapped dieseltrans update above marks the order confirmed and
                        // slip-uploaded, and keeps existing values wherever extraction gave
                        // nothing. An odometer of 0 or a null or empty docket leaves ODOREADING
                        // and KWSORDER unchanged. Litres of 0 keep INVOICELITERS if it is
                        // positive, otherwise ORDERLITER. With 412.5 litres and a DEPOTPRICE of
                        // 21.30, INVOICEAMOUNT becomes 8786.25. An error there throws out of the
                        // method. This delete removes FUEL_SLIP and every FUEL_CONFIRM_ state for
                        // the chat.
                        await conn.ExecuteAsync("DELETE FROM telegram_user_states WHERE chat_id = @ChatId AND (state_action = 'FUEL_SLIP' OR state_action LIKE 'FUEL_CONFIRM_%');", new { ChatId = chatId });
                    }
                    catch { }

                    var replyMsg = $"✅ *Fuel Order #{ORDERNO} Slip Received & Archived!*\n" +
                                   $"📄 Document stored and linked to Fuel Order & Invoice.\n";
                    // Extracted figures are listed only after a successful extraction, and a
                    // missing value prints "Captured". Litres use one decimal (412.5), and the
                    // odometer uses group separators (123,456) that depend on the current culture.
                    if (dieselExt != null && dieselExt.Success)
                    {
                        replyMsg += $"• *Volume Filled:* {(dieselExt.Litres.HasValue ? $"{dieselExt.Litres.Value:F1} Litres" : "Captured")}\n" +
                                    $"• *Odometer:* {(dieselExt.Odometer.HasValue ? $"{dieselExt.Odometer.Value:N0} km" : "Captured")}\n" +
                                    $"• *Docket No:* {(dieselExt.DocketNo ?? "Captured")}\n" +
                                    $"• *Depot:* {(dieselExt.DepotName ?? "Depot confirmed")}";
                    }
                    else
                    {
                        replyMsg += $"• Image ready for controller audit.";
                    }

                    await SendMessageAsync(botToken, chatId, replyMsg);
                    return true;
                }
            }

            // --- NORMAL DRIVER LOAD DOCUMENTS (WEIGHBRIDGE / POD / INVOICE) ---
            var activeLoad = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT LOADCONNO, REGNO, LOADED, OFFLOADED, FILESCANNED, DOCKETNO, SUBCODE 
                FROM loadcons 
                WHERE (REGNO = @RegNo AND @RegNo != '') 
                  AND CANCEL != 'Y' 
                  AND (CINVOICED != 'Y' OR CINVOICED IS NULL)
                ORDER BY LOADEDDATE DESC, LOADCONNO DESC LIMIT 1;", new { RegNo = truckReg });

            // The open load is the truck's newest load that is neither cancelled nor
            // client-invoiced. An empty registration matches nothing, so the load number stays
            // null and later billing is logged without one.
            int? targetLoadconNo = activeLoad != null ? Convert.ToInt32(activeLoad.LOADCONNO) : null;

            // The feature flag is read again here, so this section does not rely on the earlier
            // value.
            var aiDriverEnabled2 = await _geminiService.IsAiFeatureEnabledAsync(db, AiIngestionFeature.LoadsFromDriver);
            if (!aiDriverEnabled2)
            {
                // Non-AI mode: archive doc bytes without extracting numbers via Gemini
                if (activeLoad != null)
                {
                    // activeLoad is non-null in this branch, so the load number has a value.
                    int fallbackLoadconNo = targetLoadconNo!.Value;
                    try
                    {
                        // The storage service is resolved optionally; when none is registered,
                        // only FILESCANNED is set. Both steps share one try, so a storage error
                        // skips the flag update while the driver still gets the success reply.
                        var docStorage2 = _serviceProvider.GetService<ILoadDocumentStorageService>();
                        if (docStorage2 != null)
                        {
                            await docStorage2.UploadLoadDocumentAsync(fallbackLoadconNo, fallbackLoadconNo, fileName, fileBytes);
                        }
                        await conn.ExecuteAsync("UPDATE loadcons SET FILESCANNED = 'Y' WHERE LOADCONNO = @Id;", new { Id = fallbackLoadconNo });
                    }
                    catch (Exception fullDocEx)
                    {
                        _logger.LogWarning(fullDocEx, "Could not archive non-AI driver document for Load #{LoadConNo}", fallbackLoadconNo);
                    }

                    await SendMessageAsync(botToken, chatId,
                        $"✅ *Document Received & Archived for Load #{fallbackLoadconNo}!*\n" +
                        $"📄 Stored against vehicle `{truckReg}` for controller processing.");
                    return true;
                }
                else
                {
                    // With AI off and no open load, nothing is stored, yet the message still
                    // counts as handled.
                    await SendMessageAsync(botToken, chatId, "✅ Document received. No active open load matched at this moment.");
                    return true;
                }
            }

            // Pass to Gemini
            var ext = await _geminiService.ExtractDocumentDataAsync(fileBytes, fileName);
            // Every Gemini scan on this path is billed, even when no load matched. The document
            // type defaults to POD for billing.
            await _geminiService.LogScanBillingAsync(db, ext.DocumentType ?? "POD", fileName, targetLoadconNo, ext.TokenCount, "TELEGRAM_DRIVER", ext.Success, ext.PageCount, ext.PromptTokens, ext.OutputAndThinkingTokens, ext.ModelUsed, ext.UsedGeminiAi);

            if (activeLoad != null)
            {
                int LOADCONNO = Convert.ToInt32(activeLoad.LOADCONNO);
                // LOADED is compared to "Y" ignoring case; a null or non-string value counts as
                // not yet loaded.
                bool isLoaded = string.Equals(activeLoad.LOADED as string, "Y", StringComparison.OrdinalIgnoreCase);

                // Archive bytes to documents folder
                try
                {
                    // Archiving comes before the confidence check, so the bytes are stored under
                    // the load whichever branch follows.
                    var docStorage2 = _serviceProvider.GetService<ILoadDocumentStorageService>();
                    if (docStorage2 != null)
                    {
                        await docStorage2.UploadLoadDocumentAsync(LOADCONNO, LOADCONNO, fileName, fileBytes);
                    }
                }
                catch (Exception docEx)
                {
                    _logger.LogWarning(docEx, "Could not archive driver photo for Load #{LoadConNo}", LOADCONNO);
                }

                // SMART FALLBACK: If AI is unsure (low confidence) or failed to parse, route to verification queue
                if (!ext.Success || ext.ConfidenceScore < 0.85m)
                {
                    try
                    {
                        // The queued copy sits in a talnomex_scans folder under the system temp
                        // path. Path.GetFileName keeps only the name part of the incoming file
                        // name.
                        var tempBase = Path.Combine(Path.GetTempPath(), "talnomex_scans");
                        if (!Directory.Exists(tempBase))
                            Directory.CreateDirectory(tempBase);

                        string tempFilePath = Path.Combine(tempBase, $"{Guid.NewGuid()}_{Path.GetFileName(fileName)}");
                        await File.WriteAllBytesAsync(tempFilePath, fileBytes);

                        // Find matching subcode
                        string matchSubCode = activeLoad.SUBCODE ?? string.Empty;

                        // Enqueue to document_ingestion_queue
                        await conn.ExecuteAsync(@"
                            INSERT INTO document_ingestion_queue 
                                (source, subcode, loadconno, document_type, original_filename, raw_file_path, status,
                                 loadingst, loadinget, offloadingst, offloadinget,
                                 load_gross_mass, load_tare_mass, load_net_mass,
                                 off_gross_mass, off_tare_mass, off_net_mass,
                                 calculated_invoice_mass, ticket_no, pod_no, docket_no,
                                 confidence_score, ai_extracted_json)
                            VALUES 
                                ('TELEGRAM_DRIVER', @SubCode, @LoadconNo, @DocType, @FileName, @RawPath, 'PENDING_VERIFICATION',
                                 @Loadingst, @Loadinget, @Offloadingst, @Offloadinget,
                                 @LoadGross, @LoadTare, @LoadNet,
                                 @OffGross, @OffTare, @OffNet,
                                 @CalcMass, @TicketNo, @PodNo, @DocketNo,
                                 @Confidence, @RawJson);",
                            new
                            {
                                SubCode = matchSubCode,
                                LoadconNo = LOADCONNO,
                                DocType = ext.DocumentType ?? "WEIGHBRIDGE",
                                FileName = fileName,
                                RawPath = tempFilePath,
                                ext.Loadingst,
                                ext.Loadinget,
                                ext.Offloadingst,
                                ext.Offloadinget,
                                LoadGross = ext.LoadGrossMass,
                                LoadTare = ext.LoadTareMass,
                                LoadNet = ext.LoadNetMass,
                                OffGross = ext.OffGrossMass,
                                OffTare = ext.OffTareMass,
                                OffNet = ext.OffNetMass,
                                CalcMass = ext.CalculatedInvoiceMass,
                                ext.TicketNo,
                                ext.PodNo,
                                DocketNo = ext.DocketNo ?? ext.TicketNo ?? ext.PodNo,
                                Confidence = ext.ConfidenceScore,
                                ext.RawJson
                            });

                        // The queue row stores the extracted masses and references, with the
                        // docket taken from docket, ticket or POD number in that order. The driver
                        // is told no further action is needed, and the direct load update below is
                        // skipped.
                        var lowConfidenceMsg = $"⚠️ *Document Received for Load #{LOADCONNO}!*\n\n" +
                                               $"Our AI noticed low lighting, angles or unclear text (Confidence: {ext.ConfidenceScore:P0}).\n" +
                                               $"The document has been securely routed to the Operations Cockpit for quick verification.\n" +
                                               $"No further action needed on your side!";
                        await SendMessageAsync(botToken, chatId, lowConfidenceMsg);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // After logging, the method continues into the direct load update below,
                        // using the same low-confidence extraction.
                        _logger.LogError(ex, "Failed routing driver document to verification queue for Load #{LoadConNo}", LOADCONNO);
                        // Falls through to normal zero-touch block as a safeguard
                    }
                }

                // A load not yet loaded always takes the loading branch. A loaded load takes it
                // only for a WEIGHBRIDGE document, so, for example, a POD on a loaded load goes to
                // the offload branch.
                if (!isLoaded || ext.DocumentType == "WEIGHBRIDGE")
                {
                    // Weighbridge / Loading
                    decimal netTons = ext.LoadNetMass ?? ext.OffNetMass ?? 0m;
                    // Net mass takes the loading figure first, then the offloading one, then 0. A
                    // zero in any of the three leaves the matching column unchanged, because each
                    // column is replaced only when the value is positive.
                    decimal grossTons = ext.LoadGrossMass ?? 0m;
                    decimal tareTons = ext.LoadTareMass ?? 0m;
                    // The ticket number is preferred over the docket number, and an empty result
                    // leaves LOADWAYBILL as it was.
                    string ticketOrDocket = ext.TicketNo ?? ext.DocketNo ?? string.Empty;

                    // DOCKETNO is filled only when it is blank. LOADEDDATE keeps an existing
                    // value, else takes the date part of the extracted loading start, else now.
                    // LOADINGET falls back to now when neither the extraction nor the row has a
                    // value.
                    await conn.ExecuteAsync(@"
                        UPDATE loadcons 
                        SET LOADTARE = CASE WHEN @Tare > 0 THEN @Tare ELSE LOADTARE END,
                            LOADGROSS = CASE WHEN @Gross > 0 THEN @Gross ELSE LOADGROSS END,
                            LOADMASS = CASE WHEN @Net > 0 THEN @Net ELSE LOADMASS END,
                            LOADWAYBILL = CASE WHEN @Ticket != '' THEN @Ticket ELSE LOADWAYBILL END,
                            DOCKETNO = CASE WHEN (DOCKETNO IS NULL OR DOCKETNO = '') AND @Ticket != '' THEN @Ticket ELSE DOCKETNO END,
                            LOADED = 'Y',
                            LOADEDDATE = COALESCE(LOADEDDATE, DATE(@Loadingst), NOW()),
                            LOADINGST = COALESCE(@Loadingst, LOADINGST),
                            LOADINGET = COALESCE(@Loadinget, LOADINGET, NOW())
                        WHERE LOADCONNO = @Id;", new
                    {
                        Id = LOADCONNO,
                        Tare = tareTons,
                        Gross = grossTons,
                        Net = netTons,
                        Ticket = ticketOrDocket,
                        ext.Loadingst,
                        ext.Loadinget
                    });

                    await _intercompanyLoadService.SyncClientLoadStatusAsync(LOADCONNO, true, false, null);

                    var replyMsg = $"✅ *Weighbridge Slip Captured for Load #{LOADCONNO}!*\n" +
                                   $"• *Net Weight:* {netTons:F2} tons\n" +
                                   $"• *Gross:* {grossTons:F2}t | *Tare:* {tareTons:F2}t\n" +
                                   $"• *Ticket No:* {ticketOrDocket}\n\n" +
                                   $"Status updated to *Loaded / Dispatch*. Tap below when departing:";
                    var replyMarkup = new TelegramInlineKeyboardMarkup
                    {
                        InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                        {
                            new List<TelegramInlineKeyboardButton>
                            {
                                // The callback data carries the database name and load number,
                                // separated by colons.
                                new TelegramInlineKeyboardButton { Text = "🛣️ In Transit", CallbackData = $"load_transit:{db}:{LOADCONNO}" }
                            }
                        }
                    };
                    await SendMessageAsync(botToken, chatId, replyMsg, replyMarkup);
                    return true;
                }
                else
                {
                    // Offload / POD
                    decimal tonnesOffloaded = ext.OffNetMass ?? ext.LoadNetMass ?? 0m;
                    decimal offGross = ext.OffGrossMass ?? 0m;
                    decimal offTare = ext.OffTareMass ?? 0m;
                    // The POD number is preferred, then docket, then ticket; an empty result
                    // leaves OFFLOADWAYBILL and DOCKETNO as they were.
                    string podRef = ext.PodNo ?? ext.DocketNo ?? ext.TicketNo ?? string.Empty;

                    // OFFLOADED, FILESCANNED and MLREADY are set unconditionally. CINVTONS is
                    // replaced only when INVOFFLOADING is 'Y' and the net is positive: a 33.40-ton
                    // offload then writes 33.40, otherwise the stored value stays.
                    await conn.ExecuteAsync(@"
                        UPDATE loadcons 
                        SET OFFTARE = CASE WHEN @OffTare > 0 THEN @OffTare ELSE OFFTARE END,
                            OFFGROSS = CASE WHEN @OffGross > 0 THEN @OffGross ELSE OFFGROSS END,
                            OFFMASS = CASE WHEN @OffNet > 0 THEN @OffNet ELSE OFFMASS END,
                            OFFLOADWAYBILL = CASE WHEN @PodNo != '' THEN @PodNo ELSE OFFLOADWAYBILL END,
                            DOCKETNO = CASE WHEN (DOCKETNO IS NULL OR DOCKETNO = '') AND @PodNo != '' THEN @PodNo ELSE DOCKETNO END,
                            OFFLOADED = 'Y',
                            OFFLOADEDDATE = COALESCE(OFFLOADEDDATE, DATE(@Offloadingst), NOW()),
                            OFFLOADINGST = COALESCE(@Offloadingst, OFFLOADINGST),
                            OFFLOADINGET = COALESCE(@Offloadinget, OFFLOADINGET, NOW()),
                            FILESCANNED = 'Y',
                            MLREADY = 'Y',
                            CINVTONS = CASE WHEN INVOFFLOADING = 'Y' AND @OffNet > 0 THEN @OffNet ELSE CINVTONS END
                        WHERE LOADCONNO = @Id;", new
                    {
                        Id = LOADCONNO,
                        OffTare = offTare,
                        OffGross = offGross,
                        OffNet = tonnesOffloaded,
                        PodNo = podRef,
                        ext.Offloadingst,
                        ext.Offloadinget
                    });

                    // Unlike the loading sync, this call passes the local current time.
                    await _intercompanyLoadService.SyncClientLoadStatusAsync(LOADCONNO, true, true, DateTime.Now);

                    var replyMsg = $"🎉 *Signed POD Captured for Load #{LOADCONNO}!*\n" +
                                   $"• *Offload Net:* {tonnesOffloaded:F2} tons\n" +
                                   $"• *POD / Waybill:* {podRef}\n" +
                                   $"• *Status:* Ready To Invoice (`FILESCANNED = 'Y'`)\n\n" +
                                   $"Finance and transport invoicing cockpit have been notified!";
                    await SendMessageAsync(botToken, chatId, replyMsg);
                    return true;
                }
            }

            // Mark as unlinked but received
            await SendMessageAsync(botToken, chatId, "✅ Document processed and archived. No active open trip matched, but receipt was logged.");
            // This is reached in AI mode when the truck has no open load. The scan has been
            // billed, but no load record is updated.
            return true;
        }
    }
}
