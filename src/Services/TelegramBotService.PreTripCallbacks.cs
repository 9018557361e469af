/*
 * Handles inline-button presses for a vehicle pre-trip inspection and moves each chat through the
 * inspection steps. Each chat has one state row in telegram_user_states, and the handler keeps it
 * set to the step whose typed text or photo is asked for next, renewing its eight-hour expiry each
 * time. Starting an inspection marks it in progress. The two skip buttons store 'NONE' for each
 * trailer and lead on to driver identification. Each answer button is checked against its template
 * question's rules, which decide whether to ask for a comment, ask for a photo, or save the answer
 * and send the next question.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Returns true when the action was handled and false when it isn't a pre-trip action, has
        /// too few segments, or names a missing question; in the missing-question case the callback
        /// is never answered. For the start and skip actions, entityId must be an integer,
        /// otherwise int.Parse throws.
        /// </summary>
        private async Task<bool> HandlePreTripCallbackAsync(string db, string token, long chatId, string action, string entityId, string[] parts, TelegramCallbackQuery callback)
        {
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            // The state table is ensured before any branch runs, because every handled action
            // writes to it.
            await EnsureTelegramUserStatesTableAsync(conn);

            if (action == "pretrip_start")
            {
                int inspectionId = int.Parse(entityId);
                var insp  = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT id, fleetno, regno FROM pretrip_inspections WHERE id = @Id;", new { Id = inspectionId });
                if (insp is null)
                {
                    await AnswerCallbackAsync(token, callback.Id, "Inspection not found.");
                    return true;
                }
                // A NULL fleet or registration number becomes an empty string so the message text
                // still builds.
                string fleetNo = (string)(insp.fleetno ?? "");
                string regNo   = (string)(insp.regno   ?? "");

                // COALESCE keeps the first start time if the inspection is started again, while
                // the status and the chat id are overwritten.
                await conn.ExecuteAsync(@"
                    UPDATE pretrip_inspections 
                    SET status = 'IN_PROGRESS', started_at = COALESCE(started_at, NOW()), telegram_chat_id = @ChatId 
                    WHERE id = @Id;", new { ChatId = chatId, Id = inspectionId });

                // The upsert relies on a unique key on chat_id, so a chat holds one state at a
                // time; any earlier state for this chat is replaced by the trailer A step.
                await conn.ExecuteAsync(@"
                    INSERT INTO telegram_user_states (chat_id, company_db, state_action, entity_id, regno, created_at, expires_at)
                    VALUES (@ChatId, @Db, 'PRETRIP_TRAILER_A', @EntityId, @RegNo, NOW(), DATE_ADD(NOW(), INTERVAL 8 HOUR))
                    ON DUPLICATE KEY UPDATE 
                        company_db = @Db, state_action = 'PRETRIP_TRAILER_A', entity_id = @EntityId, regno = @RegNo,
                        created_at = NOW(), expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR);",
                    new { ChatId = chatId, Db = db, EntityId = inspectionId.ToString(), RegNo = regNo });

                string reply = $"🚛 *DAILY VEHICLE PRE-TRIP INSPECTION*\n" +
                               $"────────────────────────\n" +
                               $"*Vehicle:* Fleet #{fleetNo} (`{regNo}`)\n" +
                               $"────────────────────────\n" +
                               $"Step 1/5 &bull; *Trailer A Registration*\n\n" +
                               $"Please type the registration number of *Trailer A* (or tap Skip if solo truck):";

                var kb = new TelegramInlineKeyboardMarkup
                {
                    InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                    {
                        new List<TelegramInlineKeyboardButton>
                        {
                            // The callback data repeats the database and the inspection id, so the
                            // skip handler can run without reading the state row.
                            new TelegramInlineKeyboardButton { Text = "⏩ Skip / Solo Truck", CallbackData = $"pretrip_skip_trailer_a:{db}:{inspectionId}" }
                        }
                    }
                };

                await AnswerCallbackAsync(token, callback.Id, "Pre-Trip started!");
                await SendMessageAsync(token, chatId, reply, kb);
                return true;
            }
            else if (action == "pretrip_skip_trailer_a")
            {
                int inspectionId = int.Parse(entityId);
                // 'NONE' marks that no trailer was fitted, as opposed to a trailer not yet
                // entered.
                await conn.ExecuteAsync("UPDATE pretrip_inspections SET trailer_reg_1 = 'NONE' WHERE id = @Id;", new { Id = inspectionId });
                // This update only changes an existing row, keyed by chat, so it depends on the
                // start action having inserted one first.
                await conn.ExecuteAsync(@"
                    UPDATE telegram_user_states 
                    SET state_action = 'PRETRIP_TRAILER_B', expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR) 
                    WHERE chat_id = @ChatId;", new { ChatId = chatId });

                string reply = "Step 1/5 &bull; *Trailer B Registration*\n\nPlease type the registration number of *Trailer B* (or tap Skip / None):";
                var kb = new TelegramInlineKeyboardMarkup
                {
                    InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                    {
                        new List<TelegramInlineKeyboardButton>
                        {
                            new TelegramInlineKeyboardButton { Text = "⏩ Skip / None", CallbackData = $"pretrip_skip_trailer_b:{db}:{inspectionId}" }
                        }
                    }
                };
                await AnswerCallbackAsync(token, callback.Id, "Trailer A skipped.");
                await SendMessageAsync(token, chatId, reply, kb);
                return true;
            }
            else if (action == "pretrip_skip_trailer_b")
            {
                int inspectionId = int.Parse(entityId);
                await conn.ExecuteAsync("UPDATE pretrip_inspections SET trailer_reg_2 = 'NONE' WHERE id = @Id;", new { Id = inspectionId });
                await conn.ExecuteAsync(@"
                    UPDATE telegram_user_states 
                    SET state_action = 'PRETRIP_DRIVER_AUTH', expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR) 
                    WHERE chat_id = @ChatId;", new { ChatId = chatId });

                // There are no buttons here, because identification arrives as a typed clock
                // number or a photo, not as a callback.
                string reply = "Step 2/5 &bull; *Driver Identification*\n────────────────────────\nPlease identify yourself using either:\n\n1️⃣ *Type your Company / Clock Number* (e.g. `EMP042` or `1045`)\n2️⃣ *Or take a clear photo of your Driver's License Card* (Barcode or Front)";
                await AnswerCallbackAsync(token, callback.Id, "Trailers confirmed.");
                await SendMessageAsync(token, chatId, reply, null);
                return true;
            }
            else if (action == "pretrip_ans")
            {
                // Segments 2 to 5 hold the inspection id, the question id, the item index and the
                // answer, so fewer than six segments cannot be parsed.
                if (parts.Length < 6) return false;
                int inspectionId = int.Parse(parts[2]);
                int qId = int.Parse(parts[3]);
                int qIndex = int.Parse(parts[4]);
                // The answer is upper-cased before the comparisons below; for example a "no"
                // button becomes "NO".
                string reply = parts[5].ToUpperInvariant();

                var q = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT id, category, question_text, pass_answer, problem_trigger_answer,
                           require_more_info_on, driver_must_type_info, require_photo, is_critical_defect
                    FROM pretrip_template_questions
                    WHERE id = @Id;", new { Id = qId });

                if (q is null) return false;
                // If the question sets no trigger answer, "NO" counts as the defect answer, so
                // "NO" gives isProblem true and "YES" gives false.
                string triggerAns = (string)(q.problem_trigger_answer ?? "NO");
                bool isProblem = string.Equals(reply, triggerAns, StringComparison.OrdinalIgnoreCase);

                string condTrig = (string)(q.require_more_info_on ?? "PROBLEM_ANSWER");

                // A comment is required when the rule is ALWAYS, when the rule is PROBLEM_ANSWER
                // and this is a defect, when the rule names this exact answer, or when typing is
                // compulsory and this is a defect. For example, require_more_info_on = "YES" with
                // reply "YES" needs a comment even though it passed.
                bool needComment = condTrig == "ALWAYS" || (condTrig == "PROBLEM_ANSWER" && isProblem) || condTrig == reply ||
                                   (Convert.ToInt32(q.driver_must_type_info ?? 0) == 1 && isProblem);
                string photoCond = (string)(q.require_photo ?? "ON_PROBLEM");
                // A photo defaults to being required only on a defect; any photo condition other
                // than ALWAYS or ON_PROBLEM never asks for one.
                bool needPhoto = photoCond == "ALWAYS" || (photoCond == "ON_PROBLEM" && isProblem);

                await AnswerCallbackAsync(token, callback.Id, isProblem ? "Defect recorded!" : "Check passed!");

                // The comment step takes priority over the photo step, and the photo need is
                // carried forward in the packed state so it can be asked for after the comment.
                if (needComment)
                {
                    await conn.ExecuteAsync(@"
                        UPDATE telegram_user_states 
                        SET state_action = 'PRETRIP_COMMENT', 
                            entity_id = @EntityId,
                            expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR)
                        WHERE chat_id = @ChatId;", new
                    {
                        ChatId = chatId,
                        EntityId = $"{inspectionId}:{qId}:{qIndex}:{reply}:{(isProblem ? 1 : 0)}:{(needPhoto ? 1 : 0)}"
                    });

                    string promptText = !isProblem
                        ? $"✍️ *Additional Information Required:*\n_{q.question_text}_\n\nPlease type details/notes:"
                        : $"⚠️ *Defect Reported on Item #{qIndex}:*\n_{q.question_text}_\n\n✍️ *Please type a short explanation / description of the defect:*";

                    await SendMessageAsync(token, chatId, promptText, null);
                    return true;
                }
                else if (needPhoto)
                {
                    await conn.ExecuteAsync(@"
                        UPDATE telegram_user_states 
                        SET state_action = 'PRETRIP_PHOTO', 
                            entity_id = @EntityId,
                            expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR)
                        WHERE chat_id = @ChatId;", new
                    {
                        ChatId = chatId,
                        EntityId = $"{inspectionId}:{qId}:{qIndex}:{reply}:{(isProblem ? 1 : 0)}:none"
                    });

                    string promptText = !isProblem
                        ? $"📸 *Photo Required:* Please take and send a clear photo for Item #{qIndex}:"
                        : $"⚠️ *Defect Reported on Item #{qIndex}:*\n_{q.question_text}_\n\n📸 *Photo Required:* Please take and send a clear photo of this defect now:";

                    await SendMessageAsync(token, chatId, promptText, null);
                    return true;
                }
                else
                {
                    // The answer row is written only here, when no comment or photo is pending;
                    // the other two branches leave the save to the later step. The question text
                    // and category are copied into the row at answer time.
                    await conn.ExecuteAsync(@"
                    INSERT INTO pretrip_inspection_answers 
                    (inspection_id, question_id, category, question_text, answer, is_problem, answered_at)
                    VALUES 
                    (@InspectionId, @QuestionId, @Category, @QuestionText, @Answer, @IsProblem, NOW());",
                        new
                        {
                            InspectionId = inspectionId,
                            QuestionId = qId,
                            Category = (string)(q.category ?? "General"),
                            QuestionText = (string)(q.question_text ?? ""),
                            Answer = reply,
                            IsProblem = isProblem ? 1 : 0
                        });

                    // The next item is chosen by index, qIndex + 1, not by question id, and its
                    // result becomes this handler's return value.
                    return await SendPreTripQuestionAsync(db, token, chatId, inspectionId, qIndex + 1);
                }
            }

            // Any unmatched action is reported as not handled, so other handlers can still try it.
            return false;
        }
    }
}
