/*
 * Runs a Telegram chat through a pre-trip inspection, handling each text or media message
 * according to the chat's saved state action in telegram_user_states. Each branch stores the
 * answer in pretrip_inspections or pretrip_inspection_answers, then moves the state to the next
 * step with a fresh eight-hour expiry, and sends the next prompt. The text flow goes trailer A,
 * trailer B, driver identification, odometer, then hands the walkaround questions to
 * SendPreTripQuestionAsync. Per-question comments and photos carry their context in a
 * colon-separated entity_id. Both handlers return true when they handled the state and false
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TelegramBotService : ITelegramBotService
{
    // --- Pre-Trip State Handlers ---

    private async Task<bool> HandlePreTripTextMessageAsync(string db, string token, long chatId, string text, string stateAction, string entityId, TelegramMessage message)
    {
        // One connection to the named database serves every query in this message and is disposed
        // when the method returns.
        using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

        if (stateAction == "PRETRIP_TRAILER_A")
        {
            // In the trailer, auth and odometer steps, entityId is the bare inspection id; a
            // non-numeric value makes int.Parse throw before anything is written.
            var inspectionId = int.Parse(entityId);
            // Trimmed and upper-cased, so typing " ab12 cd " stores and echoes "AB12 CD".
            var trailerA = text.Trim().ToUpperInvariant();
            
            // The answer is saved before the state advances, so if this update throws, the chat
            // stays on the same step and can answer again.
            await conn.ExecuteAsync("UPDATE pretrip_inspections SET trailer_reg_1 = @Trailer WHERE id = @Id;", new { Trailer = trailerA, Id = inspectionId });
            
            // Ask for Trailer B
            await conn.ExecuteAsync(@"
                UPDATE telegram_user_states 
                SET state_action = 'PRETRIP_TRAILER_B', expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR) 
                WHERE chat_id = @ChatId;", new { ChatId = chatId });

            var reply = $"✅ Trailer A recorded as `{trailerA}`.\n\n" +
                        $"Step 1/5 &bull; *Trailer B Registration*\n\n" +
                        $"Please type the registration number of *Trailer B* (or tap Skip / None):";
            
            var markup = new TelegramInlineKeyboardMarkup
            {
                InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                {
                    new List<TelegramInlineKeyboardButton>
                    {
                        // The skip button encodes the database and inspection id in its callback
                        // data as pretrip_skip_trailer_b:db:id, so pressing it does not pass
                        // through this text handler.
                        new TelegramInlineKeyboardButton { Text = "⏩ Skip / None", CallbackData = $"pretrip_skip_trailer_b:{db}:{inspectionId}" }
                    }
                }
            };

            await SendMessageAsync(token, chatId, reply, markup);
            return true;
        }

        if (stateAction == "PRETRIP_TRAILER_B")
        {
            var inspectionId = int.Parse(entityId);
            var trailerB = text.Trim().ToUpperInvariant();
            
            // Any typed text, even "none", is stored as trailer B; only the skip button leaves it
            // unset.
            await conn.ExecuteAsync("UPDATE pretrip_inspections SET trailer_reg_2 = @Trailer WHERE id = @Id;", new { Trailer = trailerB, Id = inspectionId });
            
            // Ask for Driver Auth (Clock Number or License Scan)
            await conn.ExecuteAsync(@"
                UPDATE telegram_user_states 
                SET state_action = 'PRETRIP_DRIVER_AUTH', expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR) 
                WHERE chat_id = @ChatId;", new { ChatId = chatId });

            var reply = $"✅ Trailer B recorded as `{trailerB}`.\n\n" +
                        $"Step 2/5 &bull; *Driver Identification*\n" +
                        $"────────────────────────\n" +
                        $"Please identify yourself using either:\n\n" +
                        $"1️⃣ *Type your Company / Clock Number* (e.g. `EMP042` or `1045`)\n" +
                        $"2️⃣ *Or take a clear photo of your Driver's License Card*";
            await SendMessageAsync(token, chatId, reply);
            return true;
        }

        if (stateAction == "PRETRIP_DRIVER_AUTH")
        {
            var inspectionId = int.Parse(entityId);
            // The code is only trimmed, not upper-cased, so the lookup compares the text as typed.
            var clockNumber = text.Trim();

            // Lookup driver in drivers table
            var driver = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT DRIVERNO, FULLNAMES, DRIVERNAMES, DRIVERSURENAME, DRIVERLICENSE 
                FROM drivers 
                WHERE DRIVERNO = @Code OR DRIVERLICENSE = @Code OR DRIVERID = @Code
                LIMIT 1;", new { Code = clockNumber });

            // If no driver row matches by number, license or id, the typed code stands in as both
            // id and name and the license stays empty, so this step always advances.
            string driverNo = clockNumber;
            string driverName = clockNumber;
            string licenseNo = "";

            if (driver != null)
            {
                driverNo = (string)driver.DRIVERNO ?? clockNumber;
                // FULLNAMES wins when present; otherwise the first and last names are joined and
                // trimmed, so "Jo" with a null surname becomes "Jo". A blank result falls back to
                // the driver number.
                driverName = (string)(driver.FULLNAMES ?? $"{driver.DRIVERNAMES} {driver.DRIVERSURENAME}".Trim());
                if (string.IsNullOrWhiteSpace(driverName)) driverName = driverNo;
                licenseNo = (string)driver.DRIVERLICENSE ?? "";
            }

            await conn.ExecuteAsync(@"
                UPDATE pretrip_inspections 
                SET driver_id = @DriverId, driver_name = @DriverName, driver_license_no = @LicenseNo 
                WHERE id = @Id;", new { DriverId = driverNo, DriverName = driverName, LicenseNo = licenseNo, Id = inspectionId });

            // The state is moved only after the inspection row holds the driver details.
            await conn.ExecuteAsync(@"
                UPDATE telegram_user_states 
                SET state_action = 'PRETRIP_ODOMETER', expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR) 
                WHERE chat_id = @ChatId;", new { ChatId = chatId });

            var reply = $"✅ Driver Verified: *{driverName}* (ID: `{driverNo}`)\n\n" +
                        $"Step 3/5 &bull; *Odometer (KM Reading)*\n" +
                        $"────────────────────────\n" +
                        $"📟 Please type the current truck *Odometer (KM)* reading shown on the dashboard:";
            await SendMessageAsync(token, chatId, reply);
            return true;
        }

        if (stateAction == "PRETRIP_ODOMETER")
        {
            var inspectionId = int.Parse(entityId);
            // Every non-digit is dropped, so "123,456 km" becomes 123456.
            var odoText = new string(text.Where(c => char.IsDigit(c)).ToArray());
            // An empty result, or more digits than an int can hold, fails TryParse and records 0
            // km.
            int odo = int.TryParse(odoText, out int val) ? val : 0;

            await conn.ExecuteAsync("UPDATE pretrip_inspections SET odometer_reading = @Odo WHERE id = @Id;", new { Odo = odo, Id = inspectionId });
            // The state is not changed here; SendPreTripQuestionAsync starts at question index 1
            // and drives the steps that follow.
            await SendMessageAsync(token, chatId, $"✅ Odometer recorded: *{odo:N0} km*.\n\nNow beginning walkaround safety checks:");
            
            // Start Walkaround Questions (Q1 -> Index 1)
            return await SendPreTripQuestionAsync(db, token, chatId, inspectionId, 1);
        }

        if (stateAction == "PRETRIP_COMMENT")
        {
            // Six colon-separated fields are expected. A colon inside the fourth field would shift
            // the later ones.
            var parts = entityId.Split(':');
            // With fewer than six fields, nothing is written and false is returned.
            if (parts.Length < 6) return false;

            // By how they are used below, parts[0] is the inspection id, parts[1] the template
            // question id, parts[3] the chosen answer and parts[5] the photo-required flag,
            // whatever the local names say.
            int odo = int.Parse(parts[0]);
            int inspectionId = int.Parse(parts[1]);
            int qIndex = int.Parse(parts[2]);
            string driverName = parts[3];
            int isProblem = int.Parse(parts[4]);
            int photoReq = int.Parse(parts[5]);

            string comment = text.Trim();

            // For a photo, the comment replaces the photo flag as the sixth field. This gives the
            // inspection:question:index:answer:problem:comment layout that HandlePreTripMediaAsync
            // parses.
            if (photoReq == 1)
            {
                // Ask for photo upload
                await conn.ExecuteAsync(@"
                    UPDATE telegram_user_states 
                    SET state_action = 'PRETRIP_PHOTO', 
                        entity_id = @EntityId,
                        expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR) 
                    WHERE chat_id = @ChatId;", new { ChatId = chatId, EntityId = $"{odo}:{inspectionId}:{qIndex}:{driverName}:{isProblem}:{comment}" });

                // The wording depends only on the problem flag; either way the next message must
                // be media.
                var msg = isProblem == 1 
                    ? "📸 *Photo Evidence Required:*\nPlease take and send a clear photo of this defect now:"
                    : "📸 *Photo Required:*\nPlease take and send a photo for this item:";
                await SendMessageAsync(token, chatId, msg);
                return true;
            }
            else
            {
                // Save answer and move to next question immediately
                var questionDetails = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT category, question_text FROM pretrip_template_questions WHERE id = @Id;", new { Id = inspectionId });
                // With no photo, the answer is saved at once. A question id with no template row
                // still saves, under category "General" with empty text.
                await conn.ExecuteAsync(@"
                    INSERT INTO pretrip_inspection_answers 
                    (inspection_id, question_id, category, question_text, answer, is_problem, driver_comment, answered_at)
                    VALUES 
                    (@InspectionId, @QuestionId, @Category, @QuestionText, @Answer, @IsProblem, @Comment, NOW());",
                new
                {
                    InspectionId = odo,
                    QuestionId = inspectionId,
                    Category = (string)questionDetails?.category ?? "General",
                    QuestionText = (string)questionDetails?.question_text ?? "",
                    Answer = driverName,
                    IsProblem = isProblem,
                    Comment = comment
                });

                // Next Question
                return await SendPreTripQuestionAsync(db, token, chatId, odo, qIndex + 1);
            }
        }

        return false;
    }

    private async Task<bool> HandlePreTripMediaAsync(string db, string token, long chatId, string fileId, byte[] fileBytes, string stateAction, string entityId, TelegramMessage message)
    {
        // fileBytes is only stored for walkaround photos; the license branch keeps just the
        // Telegram file id.
        using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

        // A photo at the identification step replaces the typed clock number and skips the drivers
        // table lookup.
        if (stateAction == "PRETRIP_DRIVER_AUTH")
        {
            var inspectionId = int.Parse(entityId);
            
            // Log the scanned license
            await conn.ExecuteAsync(@"
                UPDATE pretrip_inspections 
                SET driver_name = COALESCE(NULLIF(driver_name, ''), 'Scanned Driver'),
                    driver_license_scanned_barcode = @FileId
                WHERE id = @Id;", new { FileId = fileId, Id = inspectionId });

            // Leads to the same odometer step as the typed identification path.
            await conn.ExecuteAsync(@"
                UPDATE telegram_user_states 
                SET state_action = 'PRETRIP_ODOMETER', expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR) 
                WHERE chat_id = @ChatId;", new { ChatId = chatId });

            var reply = "📸 Driver's License photo received and logged.\n\n" +
                        "Step 3/5 &bull; *Odometer (KM Reading)*\n────────────────────────\n" +
                        "📟 Please type the current truck *Odometer (KM)* reading shown on the dashboard:";
            await SendMessageAsync(token, chatId, reply);
            return true;
        }

        if (stateAction == "PRETRIP_PHOTO")
        {
            var parts = entityId.Split(':');
            // The length check leaves at least six parts, which the next lines index.
            if (parts.Length < 6) return false;

            int inspectionId = int.Parse(parts[0]);
            int qId = int.Parse(parts[1]);
            int qIndex = int.Parse(parts[2]);
            string ans = parts[3];
            int isProblem = int.Parse(parts[4]);
            // Fields after the fifth are joined back with ':', so a comment like "leak: rear axle"
            // survives the split intact.
            string comment = parts.Length >= 6 ? string.Join(":", parts.Skip(5)) : "";
            // The literal comment "none" is stored as an empty comment.
            if (comment == "none") comment = "";

            var qData = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT category, question_text FROM pretrip_template_questions WHERE id = @Id;", new { Id = qId });

            // The photo bytes and the Telegram file id are both saved with the answer. Both the
            // capture time and the answer time are set to NOW().
            await conn.ExecuteAsync(@"
                INSERT INTO pretrip_inspection_answers 
                (inspection_id, question_id, category, question_text, answer, is_problem, driver_comment, telegram_file_id, photo_blob, photo_captured_at, answered_at)
                VALUES 
                (@InspectionId, @QuestionId, @Category, @QuestionText, @Answer, @IsProblem, @Comment, @FileId, @Blob, NOW(), NOW());",
                new
                {
                    InspectionId = inspectionId,
                    QuestionId = qId,
                    Category = (string)qData?.category ?? "General",
                    QuestionText = (string)qData?.question_text ?? "",
                    Answer = ans,
                    IsProblem = isProblem,
                    Comment = comment,
                    FileId = fileId,
                    Blob = fileBytes
                });

            await SendMessageAsync(token, chatId, "📸 Photo uploaded and verified!");
            // Moves on to the next question index in the same inspection; the state change is left
            // to SendPreTripQuestionAsync.
            return await SendPreTripQuestionAsync(db, token, chatId, inspectionId, qIndex + 1);
        }

        // States not handled here return false.
        return false;
    }
}
