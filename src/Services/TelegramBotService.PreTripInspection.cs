/*
 * Runs a vehicle pre-trip inspection in a Telegram chat, one YES/NO question at a time, against
 * the database named by db. SendPreTripQuestionAsync loads the inspection's template questions and
 * records the chat's current position in telegram_user_states. It then sends the question with
 * buttons whose callback data repeats that position. When the 1-based index passes the last
 * question, it calls CompletePreTripInspectionAsync. That method counts problem answers, closes
 * the inspection, clears the chat state, passes defects to maintenance planning and sends a
 * summary.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Dapper;
using System.Collections.Concurrent;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Reads property names case-insensitively and leaves null-valued properties out when
        /// writing.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Static and thread-safe, so every instance of this service shares the map, and its
        /// contents last only as long as the process.
        /// </summary>
        private static readonly ConcurrentDictionary<long, int> _pendingFuelSlipOrders = new();

        private static bool _userStatesTableEnsured = false;
        /// <summary>
        /// Keys ignore case, so names that differ only in letter case map to the same entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _ensuredTelegramDbs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Also compares keys case-insensitively, pairing each key with a timestamp.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _recentControllerDispatches = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// qIndex is 1-based and must be at least 1. Each call re-reads the template, so edits to
        /// the question list take effect on the next question.
        /// </summary>
        private async Task<bool> SendPreTripQuestionAsync(string db, string token, long chatId, int inspectionId, int qIndex)
        {
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            
            var tplIdObj = await conn.QueryFirstOrDefaultAsync<object?>(
                "SELECT template_id FROM pretrip_inspections WHERE id = @Id;", new { Id = inspectionId });
            // If the inspection row is missing, template 1 is used instead of failing.
            int tplId = tplIdObj != null ? Convert.ToInt32(((dynamic)tplIdObj).template_id) : 1; // fallback template 1

            // Sorting by id after sequence_order keeps the order fixed when two questions share a
            // sequence value, so a given qIndex always picks the same question.
            var questions = (await conn.QueryAsync<object>(@"
                SELECT id, sequence_order, category, question_text, pass_answer, problem_trigger_answer
                FROM pretrip_template_questions
                WHERE template_id = @TplId
                ORDER BY sequence_order ASC, id ASC;", new { TplId = tplId })).ToList();

            // With 12 questions, qIndex 13 finishes the inspection. A template with no questions
            // finishes at qIndex 1.
            if (qIndex > questions.Count)
            {
                return await CompletePreTripInspectionAsync(db, token, chatId, inspectionId);
            }

            // Converts the 1-based index to a list position, so qIndex 3 reads questions[2].
            var q = questions[qIndex - 1];
            int qId = Convert.ToInt32(((dynamic)q).id);
            // A null category is shown as "General" and null text as an empty line.
            string cat = (string)((dynamic)q).category ?? "General";
            string qText = (string)((dynamic)q).question_text ?? "";

            // Set Pre-Trip answering state (expires in 8 hours)
            await conn.ExecuteAsync(@"
                UPDATE telegram_user_states 
                SET state_action = 'PRETRIP_QUESTION', 
                    entity_id = @EntityId,
                    expires_at = DATE_ADD(NOW(), INTERVAL 8 HOUR) 
                WHERE chat_id = @ChatId;",
                new { ChatId = chatId, EntityId = $"{inspectionId}:{qId}:{qIndex}" });

            // Shows the position against the total, for example 3/12 for the third of twelve
            // questions, followed by the category.
            string prompt = $"📋 *Check {qIndex}/{questions.Count} &bull; [{cat}]*\n" +
                            $"────────────────────────\n{qText}\n\n" +
                            $"Please select your answer:";

            var buttons = new TelegramInlineKeyboardMarkup
            {
                InlineKeyboard = new System.Collections.Generic.List<System.Collections.Generic.List<TelegramInlineKeyboardButton>>
                {
                    new List<TelegramInlineKeyboardButton>
                    {
                        // The callback data holds the database, inspection, question id and index,
                        // so the answer handler can find the inspection from the button alone.
                        new TelegramInlineKeyboardButton { Text = "✅ YES", CallbackData = $"pretrip_ans:{db}:{inspectionId}:{qId}:{qIndex}:YES" },
                        new TelegramInlineKeyboardButton { Text = "❌ NO", CallbackData = $"pretrip_ans:{db}:{inspectionId}:{qId}:{qIndex}:NO" }
                    }
                }
            };

            await SendMessageAsync(token, chatId, prompt, buttons);
            return true;
        }

        /// <summary>
        /// Should run only after every answer is stored, because the problem count comes from
        /// pretrip_inspection_answers rows flagged is_problem = 1.
        /// </summary>
        private async Task<bool> CompletePreTripInspectionAsync(string db, string token, long chatId, int inspectionId)
        {
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // Count problems
            int problemCount = await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM pretrip_inspection_answers WHERE inspection_id = @Id AND is_problem = 1;", new { Id = inspectionId });

            // The inspection is closed and the chat state deleted before maintenance is contacted.
            // A later failure therefore still leaves the inspection marked COMPLETED.
            bool hasProblems = problemCount > 0;

            // Mark inspection as COMPLETED
            await conn.ExecuteAsync(@"
                UPDATE pretrip_inspections 
                SET status = 'COMPLETED',
                    completed_at = NOW(),
                    has_problems = @HasProb,
                    problem_count = @ProblemCount
                WHERE id = @Id;",
                new { HasProb = hasProblems ? 1 : 0, ProblemCount = problemCount, Id = inspectionId });

            // Clear telegram states
            await conn.ExecuteAsync("DELETE FROM telegram_user_states WHERE chat_id = @ChatId;", new { ChatId = chatId });

            // 🛠️ MAINTENANCE PLANNING BRIDGE: Elevate defects to maintenance schedule
            int? scheduleId = null;
            // Inspections that passed cleanly never reach the maintenance service.
            if (hasProblems)
            {
                // Errors are logged and swallowed so the driver still gets a summary. scheduleId
                // then stays null and the ticket line is left out.
                try
                {
                    // A new scope lets the maintenance service and its scoped dependencies be
                    // resolved and disposed per call, separate from this service's lifetime.
                    using (var scope = _serviceProvider.CreateScope())
                    {
                        var maintenanceSvc = scope.ServiceProvider.GetRequiredService<IPreTripMaintenanceService>();
                        scheduleId = await maintenanceSvc.ProcessPreTripDefectsAsync(db, inspectionId);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error bridging Pre-Trip #{InspectionId} to Maintenance Planning", inspectionId);
                }
            }

            // Retrieve header values for summary
            var hdr = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT fleetno, regno, driver_name, odometer_reading FROM pretrip_inspections WHERE id = @Id;", new { Id = inspectionId });

            // If the header row is missing, the summary falls back to blank fleet and
            // registration, "Driver" and an odometer of 0.
            string fleet = hdr?.fleetno ?? "";
            string regno = hdr?.regno ?? "";
            string driver = hdr?.driver_name ?? "Driver";
            // N0 formatting below adds thousands separators, for example 123456 becomes 123,456 in
            // an English culture.
            int odo = Convert.ToInt32(hdr?.odometer_reading ?? 0);

            string resultIcon = hasProblems ? "⚠️" : "✅";
            string finalMsg = $"🎉 *PRE-TRIP INSPECTION COMPLETED!*\n" +
                              $"────────────────────────\n" +
                              $"🚛 *Vehicle:* Fleet #{fleet} (`{regno}`)\n" +
                              $"👤 *Driver:* {driver}\n" +
                              $"📟 *Odometer:* {odo:N0} km\n" +
                              $"────────────────────────\n" +
                              (hasProblems 
                                    ? $"⚠️ *STATUS: {problemCount} DEFECT(S) RECORDED*\n\n" + 
                                      (scheduleId.HasValue ? $"🛠️ *Workshop Maintenance Ticket #{scheduleId.Value}* has been updated/opened for repairs.\n" : "") +
                                      "Please proceed cautiously and notify your fleet controller."
                                    : "🟢 *STATUS: PASSED - VEHICLE CLEARED TO ROLL*\n\n" +
                                      "All safety items passed inspection. Have a safe trip!");

            // Passing null sends the summary with no buttons.
            await SendMessageAsync(token, chatId, finalMsg, null);
            return true;
        }

    }
}
