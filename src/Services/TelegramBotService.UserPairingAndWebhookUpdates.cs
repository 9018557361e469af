/*
 * Links Telegram chats to user rows in a company database and accepts incoming webhook updates.
 * Pairing by user code writes the chat onto the matching workemail row, then upserts a phone-keyed
 * mapping when that row's phone normalizes to a non-blank value. Linking by phone works the other
 * way round: it upserts the mapping first, then scans workemail for rows with the same normalized
 * phone and pairs each one. Webhook processing checks the configured secret before passing a
 * callback query or a message to its handler.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Returns true only when the workemail UPDATE reports at least one affected row. userCode
        /// must be non-null because it is trimmed.
        /// </summary>
        public async Task<bool> PairUserChatIdAsync(string companyDb, string userCode, long chatId, string username)
        {
            // A null or blank companyDb falls back to the factory's default database name. That
            // resolved name is also what gets stored as companydb in the mapping.
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            const string sql = @"
                UPDATE workemail 
                SET telegram_chat_id = @ChatId,
                    telegram_username = @Username,
                    telegram_paired_at = NOW()
                WHERE SLNCODE = @UserCode;";

            var rows = await conn.ExecuteAsync(sql, new
            {
                ChatId = chatId,
                Username = username?.Trim(),
                UserCode = userCode.Trim()
            });

            // Also populate global mapping for direct login
            var userRow = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT cellnumber, SLNNAME FROM workemail WHERE SLNCODE = @UserCode LIMIT 1;", new { UserCode = userCode.Trim() });
            // A null result means no row has this code, so no mapping is written.
            if (userRow != null)
            {
                // A null cellnumber is passed to NormalizePhoneNumber as null. A blank result
                // skips the mapping.
                string phone = NormalizePhoneNumber(userRow.cellnumber?.ToString());
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    // On a duplicate key the update branch leaves first_name and last_name
                    // untouched. Only a fresh insert stores SLNNAME as first_name with an empty
                    // last_name.
                    const string mapSql = @"
                        INSERT INTO telegram_phone_mappings (phone_normalized, telegram_chat_id, telegram_username, first_name, last_name, slncode, companydb, updated_at)
                        VALUES (@Phone, @ChatId, @Username, @Name, '', @Sln, @Db, NOW())
                        ON DUPLICATE KEY UPDATE 
                            telegram_chat_id = @ChatId,
                            telegram_username = @Username,
                            slncode = @Sln,
                            companydb = @Db,
                            updated_at = NOW();";
                    
                    await conn.ExecuteAsync(mapSql, new {
                        Phone = phone,
                        ChatId = chatId,
                        Username = username?.Trim(),
                        Name = userRow.SLNNAME?.ToString() ?? "",
                        Sln = userCode.Trim(),
                        Db = db
                    });
                }
            }

            return rows > 0;
        }

        /// <summary>
        /// Returns false before opening a connection when the phone normalizes to blank. Otherwise
        /// the mapping is always upserted, and the result says whether any workemail row matched.
        /// </summary>
        public async Task<bool> LinkUserTelegramByPhoneAsync(string companyDb, string phoneNumber, long chatId, string username, string firstName, string lastName)
        {
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            var norm = NormalizePhoneNumber(phoneNumber);
            if (string.IsNullOrWhiteSpace(norm)) return false;

            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            
            // 1. Update the global phone mapping table
            const string mapSql = @"
                INSERT INTO telegram_phone_mappings (phone_normalized, telegram_chat_id, telegram_username, first_name, last_name, companydb, updated_at)
                VALUES (@Phone, @ChatId, @Username, @FirstName, @LastName, @Db, NOW())
                ON DUPLICATE KEY UPDATE 
                    telegram_chat_id = @ChatId,
                    telegram_username = @Username,
                    first_name = @FirstName,
                    last_name = @LastName,
                    companydb = @Db,
                    updated_at = NOW();";

            // Unlike the pairing path, username and names are stored untrimmed. On a duplicate key
            // they overwrite the existing mapping's values.
            await conn.ExecuteAsync(mapSql, new
            {
                Phone = norm,
                ChatId = chatId,
                Username = username,
                FirstName = firstName,
                LastName = lastName,
                Db = db
            });

            // 2. Try to match one or more users by phone number to link them automatically within this database
            const string selectUsersSql = @"SELECT SLNCODE, cellnumber FROM workemail;";
            // Every row is loaded and compared after normalization in code, so stored numbers
            // written in different formats can still match the normalized input.
            var users = (await conn.QueryAsync<dynamic>(selectUsersSql)).ToList();
            
            var matched = false;
            // Several users may share one phone, and each one is paired. For example, if two rows
            // both normalize to norm, both get this chat id, and the mapping's slncode ends up as
            // the SLNCODE of the later row in query order.
            foreach (var u in users)
            {
                string userPhoneStr = NormalizePhoneNumber(u.cellnumber?.ToString());
                if (!string.IsNullOrWhiteSpace(userPhoneStr) && userPhoneStr == norm)
                {
                    string matchedSln = u.SLNCODE.ToString();
                    
                    // Update workemail table for this company
                    const string updateUserSql = @"
                        UPDATE workemail 
                        SET telegram_chat_id = @ChatId, 
                            telegram_username = @Username, 
                            telegram_paired_at = NOW() 
                        WHERE SLNCODE = @SlnCode;";
                    
                    await conn.ExecuteAsync(updateUserSql, new { ChatId = chatId, Username = username, SlnCode = matchedSln });
                    
                    // Also update the mapping with slncode for safety cross-company resolution
                    await conn.ExecuteAsync("UPDATE telegram_phone_mappings SET slncode = @Sln WHERE phone_normalized = @Phone", 
                        new { Sln = matchedSln, Phone = norm });

                    matched = true;
                }
            }

            return matched;
        }

        /// <summary>
        /// Returns false for a null update or a rejected secret. An update with neither a callback
        /// query nor a message returns true without doing any work.
        /// </summary>
        public async Task<bool> ProcessWebhookUpdateAsync(string companyDb, TelegramUpdate update, string secretHeader)
        {
            if (update == null) return false;

            // Verify bot secret token if it's configured for this company
            var (_, _, rawWebhookSecret) = await ResolveBotCredentialsAsync(companyDb);
            // When no secret is configured for the company, any header value, including none, is
            // accepted.
            if (!string.IsNullOrWhiteSpace(rawWebhookSecret))
            {
                // Only the incoming header is trimmed. The comparison is ordinal, so a difference
                // in case alone causes rejection.
                if (!string.Equals(secretHeader?.Trim(), rawWebhookSecret, StringComparison.Ordinal))
                {
                    _logger.LogWarning(
                        "Rejected Telegram webhook update {UpdateId} for company {CompanyDb}: invalid or missing X-Telegram-Bot-Api-Secret-Token.",
                        update.UpdateId,
                        companyDb ?? "DEFAULT");
                    return false;
                }
            }

            // A callback query takes precedence, so the message is not handled when both are
            // present.
            if (update.CallbackQuery != null)
            {
                return await HandleCallbackQueryAsync(companyDb, update.CallbackQuery);
            }

            if (update.Message != null)
            {
                return await HandleMessageAsync(companyDb, update.Message);
            }

            return true;
        }
    }
}
