/*
 * Builds the staff list from the workemail table of one company database, with each person's
 * Telegram link state and a pairing deep link. Rows without a chat id are matched by normalized
 * cell number against telegram_phone_mappings. On a match, the chat id, username and timestamp are
 * copied back into workemail, so later calls read them directly. One connection serves the main
 * query, the per-row lookups and the write-backs, and rows are handled one after another.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        public async Task<List<TelegramUserStaffDto>> GetStaffUsersAsync(string? companyDb = null)
        {
            // A null, empty or whitespace companyDb falls back to the factory's default database;
            // the resolved name is also passed on for the deep link.
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            var rows = await conn.QueryAsync<dynamic>(@"
                SELECT 
                    w.SLNCODE AS SlnCode, 
                    w.SLNNAME AS SlnName, 
                    COALESCE(w.EMAIL, '') AS Email, 
                    COALESCE(w.cellnumber, '') AS CellNumber, 
                    w.telegram_chat_id AS TelegramChatId, 
                    w.telegram_username AS TelegramUsername, 
                    w.telegram_paired_at AS TelegramPairedAt
                FROM workemail w
                ORDER BY w.SLNNAME ASC, w.SLNCODE ASC;");

            var list = new List<TelegramUserStaffDto>();
            foreach (var r in rows)
            {
                string sln = Convert.ToString(r.SlnCode ?? "");
                // A chat id of 0 counts as unlinked in the check below, the same as null, so it
                // also triggers the phone lookup.
                long? chatId = r.TelegramChatId == null ? null : Convert.ToInt64(r.TelegramChatId);
                string? username = r.TelegramUsername?.ToString();
                DateTime? pairedAt = r.TelegramPairedAt == null ? null : Convert.ToDateTime(r.TelegramPairedAt);

                // Fall back to the phone number mapping when no chat is linked yet
                if (!(chatId.HasValue && chatId.Value != 0))
                {
                    string contactPhone = Convert.ToString(r.CellNumber ?? "");
                    string normContact = NormalizePhoneNumber(contactPhone);
                    // A cell number that normalizes to blank skips the lookup, so that row stays
                    // unpaired.
                    if (!string.IsNullOrWhiteSpace(normContact))
                    {
                        var mapping = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            "SELECT telegram_chat_id, telegram_username, updated_at FROM telegram_phone_mappings WHERE phone_normalized = @Norm LIMIT 1",
                            new { Norm = normContact });
                        
                        if (mapping != null && mapping.telegram_chat_id != null)
                        {
                            chatId = Convert.ToInt64(mapping.telegram_chat_id);
                            username = mapping.telegram_username?.ToString();
                            // The mapping's updated_at becomes the pairing time, since the mapping
                            // holds no separate pairing timestamp.
                            pairedAt = Convert.ToDateTime(mapping.updated_at);

                            // Write back to workemail
                            await conn.ExecuteAsync(
                                "UPDATE workemail SET telegram_chat_id = @ChatId, telegram_username = @Username, telegram_paired_at = @PairedAt WHERE SLNCODE = @Sln",
                                new { ChatId = chatId, Username = username, PairedAt = pairedAt, Sln = sln });
                        }
                    }
                }

                // A deep link is requested for every row, whether or not the row is already
                // paired.
                var deepLink = await GetUserPairingDeepLinkAsync(db, sln);

                list.Add(new TelegramUserStaffDto
                {
                    SlnCode = sln,
                    SlnName = Convert.ToString(r.SlnName ?? sln),
                    Email = Convert.ToString(r.Email ?? ""),
                    CellNumber = Convert.ToString(r.CellNumber ?? ""),
                    TelegramChatId = chatId,
                    TelegramUsername = username,
                    TelegramPairedAt = pairedAt,
                    DeepLinkUrl = deepLink
                });
            }

            // Order follows the query: by name, then by code to break ties.
            return list;
        }
    }
}
