/*
 * Ends a driver's Telegram sign-in to a truck cab on behalf of fleet dispatch, within a
 * per-company database. SignOutTruckCabAsync looks up the active session, makes sure the history
 * table exists, messages the driver through the bot, then removes the truck's session and mapping
 * rows and the driver's stored chat state, and writes a history row. The notification, state
 * cleanup and history insert are each best-effort, so a failure in any of them does not stop the
 * sign-out.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Dapper;
using Comp = Talnomex.Dashboard.Backend.Models.TelegramTruckSessionDto;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TelegramBotService : ITelegramBotService
{
    /// <summary>
    /// Schema setup that is repeated before each sign-out: it creates the history table if absent
    /// and adds a nullable driver_phone column to telegram_truck_sessions when it is missing. A
    /// failure creating the table is logged as a warning rather than thrown, and a failed column
    /// migration is swallowed silently, so sign-out goes on even without DDL rights.
    /// </summary>
    private async Task EnsureTruckSessionHistoryTableAsync(IDbConnection conn)
    {
        try
        {
            await conn.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS telegram_truck_session_history (
                        id INT AUTO_INCREMENT PRIMARY KEY,
                        regno VARCHAR(50) NOT NULL,
                        telegram_chat_id BIGINT NOT NULL,
                        driver_name VARCHAR(100) NULL,
                        action VARCHAR(30) NOT NULL,
                        replaced_by_chat_id BIGINT NULL,
                        replaced_by_driver VARCHAR(100) NULL,
                        created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        INDEX idx_hist_reg (regno),
                        INDEX idx_hist_chat (telegram_chat_id)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");

            // Try to add driver_phone to telegram_truck_sessions if it doesn't exist
            try
            {
                // Counts matching columns in the current schema, so 0 means the column has to be
                // added; checking first keeps the ALTER from being attempted on a table that
                // already has it.
                int colExists = await conn.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(1) 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND TABLE_NAME = 'telegram_truck_sessions' 
                          AND COLUMN_NAME = 'driver_phone'");

                if (colExists == 0)
                {
                    await conn.ExecuteAsync("ALTER TABLE telegram_truck_sessions ADD COLUMN driver_phone VARCHAR(50) NULL AFTER driver_name;");
                }
            }
            catch { /* Ignore if migration fails or permissions missing */ }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not ensure telegram_truck_session_history table");
        }
    }

    /// <summary>
    /// Returns false without changing anything when no session with a chat id is found for the
    /// truck, and true once sign-out completes. A blank companyDb falls back to the factory's
    /// default database.
    /// </summary>
    public async Task<bool> SignOutTruckCabAsync(string companyDb, string regno, string? reason = null)
    {
        string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
        var (botToken, _, _) = await ResolveBotCredentialsAsync(db);
        using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

        // Normalised plate used by the deletes below; for example " ab 12-cd " loses its spaces
        // and hyphen, is trimmed and upper-cased to "AB12CD".
        string cleanReg = regno.Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();

        // Fetch driver session info for the notification
        var session = await GetTruckCabSessionAsync(companyDb, regno);
        // A chat id of 0 is treated like no session, since there would be no driver to notify and
        // no state to clear.
        if (session == null || session.TelegramChatId == 0)
        {
            return false; // No active session
        }

        // Runs before the history insert below so that the table it writes to exists.
        await EnsureTruckSessionHistoryTableAsync(conn);

        // Notify the driver
        string reasonText = !string.IsNullOrWhiteSpace(reason) ? $"\n*Reason:* {reason}\n" : "";
        string driverMessage = $"🚪 *Signed Out of Truck Cab*\n\n" +
                                $"You have been signed out of truck `{session.RegNo}` by Fleet Dispatch.{reasonText}\n" +
                                $"• Your active session for `{session.RegNo}` has ended.\n" +
                                $"• Scan your next truck cab QR code when starting your next shift.";

        // A failed send is only logged, so the driver is still signed out even if the message
        // never arrives.
        try
        {
            await SendMessageAsync(botToken, session.TelegramChatId, driverMessage);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not send sign-out notice to driver {ChatId}", session.TelegramChatId);
        }

        // Delete active sessions from DB
        await conn.ExecuteAsync(@"
                DELETE FROM telegram_truck_sessions 
                WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                   OR UPPER(TRIM(regno)) = UPPER(TRIM(@RegNo));",
            new { CleanReg = cleanReg, RegNo = regno });

        // Delete truck mappings from DB
        await conn.ExecuteAsync(@"
                DELETE FROM telegram_truck_mappings 
                WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                   OR UPPER(TRIM(regno)) = UPPER(TRIM(@RegNo));",
            new { CleanReg = cleanReg, RegNo = regno });

        // Clear driver's user state from DB
        try
        {
            // Uses the chat id from the session fetched earlier, because the session row has
            // already been deleted by this point.
            await conn.ExecuteAsync("DELETE FROM telegram_user_states WHERE chat_id = @ChatId;",
                new { ChatId = session.TelegramChatId });
        }
        catch { /* Ignore if table missing */ }

        // Log to telegram_truck_session_history
        try
        {
            // RegNo and DriverName come from the stored session, not from the caller's input, so
            // the history keeps the plate as it was recorded.
            await conn.ExecuteAsync(@"
                    INSERT INTO telegram_truck_session_history 
                        (regno, telegram_chat_id, driver_name, action, created_at)
                    VALUES 
                        (@RegNo, @ChatId, @DriverName, 'DISPATCH_SIGN_OUT', NOW());",
                new
                {
                    session.RegNo,
                    ChatId = session.TelegramChatId,
                    session.DriverName
                });
        }
        catch { /* Ignore if the history insert fails */ }

        return true;
    }
}
