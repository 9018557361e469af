/*
 * Binds a Telegram chat to a truck, identified by registration number, so that only this chat
 * holds that vehicle and this chat holds only this vehicle. The registration is normalised, then
 * looked up in truckinfo and, failing that, subhorses to get the stored spelling and fleet number.
 * Every other chat bound to the vehicle in telegram_truck_sessions or telegram_truck_mappings is
 * notified, has its telegram_user_states rows cleared and is logged in the history table. All
 * bindings are then deleted, the new chat is upserted into both tables, and the driver gets a
 * confirmation with sign-out and status buttons. A separate prompt follows if a pre-trip
 * inspection for today is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using MySqlConnector;
using Dapper;
using QRCoder;
using Microsoft.Extensions.Configuration;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Infrastructure;
using Talnomex.Dashboard.Backend.Tenancy;
using Talnomex.Dashboard.Backend.Middleware;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TelegramBotService : ITelegramBotService
{
    /// <summary>
    /// Returns false only when rawRegNo is blank, after telling the chat. Otherwise it returns true
    /// once the pairing is saved. Failures in the unguarded deletes and upserts are not caught here
    /// and reach the caller; failures in the history inserts, message sends and pre-trip lookup are
    /// swallowed.
    /// </summary>
    private async Task<bool> PairTruckDriverWithSignoutAsync(
        System.Data.IDbConnection conn, string db, string botToken, long newChatId,
        string rawRegNo, TelegramUser? newFrom)
    {
        // A blank registration stops here, before any lookup or database write.
        if (string.IsNullOrWhiteSpace(rawRegNo))
        {
            await SendMessageAsync(botToken, newChatId, "⚠️ Invalid vehicle registration number.");
            return false;
        }

        // Spaces and dashes are stripped before upper-casing, so " ab 12-cd" becomes "AB12CD".
        // Every SQL match below compares this against the same normalisation applied to the stored
        // column.
        string cleanReg = rawRegNo.Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();
        // If both name parts are null the concatenation is a single space, which Trim reduces to
        // empty. In that case the @username is used, or else "Driver #" plus the chat id.
        string newDriverName = (newFrom?.FirstName + " " + newFrom?.LastName).Trim();
        if (string.IsNullOrWhiteSpace(newDriverName))
            newDriverName = !string.IsNullOrWhiteSpace(newFrom?.Username) ? "@" + newFrom!.Username : $"Driver #{newChatId}";

        // Resolve exact trucknumber + fleetno for nice display
        string displayReg = rawRegNo.Trim().ToUpperInvariant();
        // Stays empty unless a fleet number is found, so the messages then show the registration
        // with no parenthesised suffix.
        string fleetStr = "";
        // A failed lookup is only logged. displayReg then keeps the trimmed, upper-cased raw
        // input.
        try
        {
            // Matches either the normalised form or the trimmed, case-insensitive raw text, and
            // takes the first row.
            var truckRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                @"SELECT REGISTRATIONO, FLEETNO, MAKE, model 
                  FROM truckinfo 
                  WHERE UPPER(REPLACE(REPLACE(REGISTRATIONO, ' ', ''), '-', '')) = @CleanReg
                     OR UPPER(TRIM(REGISTRATIONO)) = UPPER(TRIM(@RawReg))
                  LIMIT 1;",
                new { CleanReg = cleanReg, RawReg = rawRegNo });

            if (truckRow != null)
            {
                // The stored spelling replaces the typed one for display and for the rows written
                // below.
                if (!string.IsNullOrWhiteSpace(truckRow.REGISTRATIONO?.ToString()))
                    displayReg = truckRow.REGISTRATIONO.ToString().Trim();

                if (!string.IsNullOrWhiteSpace(truckRow.FLEETNO?.ToString()))
                    fleetStr = $" ({truckRow.FLEETNO.ToString().Trim()})";
            }
            else
            {
                // subhorses is searched only when truckinfo has no match.
                var subRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT HORSEREGNO, FLEETNO 
                        FROM subhorses 
                        WHERE UPPER(REPLACE(REPLACE(HORSEREGNO, ' ', ''), '-', '')) = @CleanReg
                           OR UPPER(TRIM(HORSEREGNO)) = UPPER(TRIM(@RawReg))
                        LIMIT 1;",
                    new { CleanReg = cleanReg, RawReg = rawRegNo });
                if (subRow != null)
                {
                    if (!string.IsNullOrWhiteSpace(subRow.HORSEREGNO?.ToString()))
                        displayReg = subRow.HORSEREGNO.ToString().Trim();

                    if (!string.IsNullOrWhiteSpace(subRow.FLEETNO?.ToString()))
                        fleetStr = $" ({subRow.FLEETNO.ToString().Trim()})";
                }
            }
        }
        catch (Exception vex)
        {
            _logger.LogWarning(vex, "Could not fetch vehicle info for {RegNo}", rawRegNo);
        }

        // Called before any session_history insert below.
        await EnsureTruckSessionHistoryTableAsync(conn);

        // Check if vehicle is currently signed in on multi-device telegram_truck_sessions
        var existingSessions = (await conn.QueryAsync<(string regno, long? telegram_chat_id, string driver_name)>(@"
                SELECT regno, telegram_chat_id, driver_name 
                FROM telegram_truck_sessions 
                WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                   OR UPPER(TRIM(regno)) = UPPER(TRIM(@DisplayReg))",
            new { CleanReg = cleanReg, DisplayReg = displayReg })).ToList();

        // Check if vehicle is currently signed in on legacy telegram_truck_mappings
        var legacyMappings = (await conn.QueryAsync<(string regno, long? telegram_chat_id, string driver_name)>(@"
                SELECT regno, telegram_chat_id, driver_name 
                FROM telegram_truck_mappings 
                WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                   OR UPPER(TRIM(regno)) = UPPER(TRIM(@DisplayReg))",
            new { CleanReg = cleanReg, DisplayReg = displayReg })).ToList();

        // Merges both tables' bindings and keeps only other real chats, dropping nulls, zero and
        // the new chat. It then groups by chat id so each displaced chat is handled once. For
        // example, chat 42 found in both tables yields one entry, named from the sessions row
        // because those rows come first in the concatenation. A null name becomes "Previous
        // Driver".
        var oldDrivers = existingSessions.Concat(legacyMappings)
            .Where(s => s.telegram_chat_id.HasValue && s.telegram_chat_id.Value != newChatId && s.telegram_chat_id.Value != 0)
            .GroupBy(s => s.telegram_chat_id!.Value)
            .Select(g => new { ChatId = g.Key, DriverName = g.FirstOrDefault().driver_name ?? "Previous Driver" })
            .ToList();

        // Each step for a displaced driver is guarded on its own, so a failed message does not
        // skip clearing state or the history row.
        foreach (var old in oldDrivers)
        {
            long oldChatId = old.ChatId;
            string oldDriverName = old.DriverName;

            _logger.LogInformation("Signing out previous driver {OldDriverName} ({OldChatId}) from truck {RegNo} due to scan by new driver {NewDriverName} ({NewChatId})", 
                oldDriverName, oldChatId, displayReg, newDriverName, newChatId);

            // The message names the vehicle, including fleetStr, and the new driver.
            var oldMsg = $"🚪 *Signed Out of Truck Cab*\n\n" +
                         $"You have been signed out of truck `{displayReg}`{fleetStr}.\n" +
                         $"Driver `{newDriverName}` has scanned in and claimed this vehicle for their shift.\n\n" +
                         $"• Your active session for `{displayReg}` is now closed.\n" +
                         $"• You will no longer receive dispatches, fuel vouchers, or trip sheets for this truck.\n" +
                         $"• When you begin your next shift, simply scan the QR code of your next truck cab.";
            // A blocked or unreachable chat is only logged and does not stop the handover.
            try { await SendMessageAsync(botToken, oldChatId, oldMsg); }
            catch (Exception msgx) { _logger.LogWarning(msgx, "Could not send sign-out message to old driver {OldChatId}", oldChatId); }

            try
            {
                // Removes every telegram_user_states row for the displaced chat, so an unfinished
                // exchange there does not continue against this truck.
                await conn.ExecuteAsync("DELETE FROM telegram_user_states WHERE chat_id = @OldChatId;", new { OldChatId = oldChatId });
            }
            catch { }

            try
            {
                // Records who was displaced and who replaced them, using displayReg as the
                // registration.
                await conn.ExecuteAsync(@"
                        INSERT INTO telegram_truck_session_history 
                            (regno, telegram_chat_id, driver_name, action, replaced_by_chat_id, replaced_by_driver, created_at)
                        VALUES 
                            (@RegNo, @OldChatId, @OldDriver, 'REPLACED_SIGNED_OUT', @NewChatId, @NewDriver, NOW());",
                    new { RegNo = displayReg, OldChatId = oldChatId, OldDriver = oldDriverName, NewChatId = newChatId, NewDriver = newDriverName });
            }
            catch { }
        }

        // Remove old bindings for this vehicle on both tables (case-insensitive, space/dash-insensitive)
        await conn.ExecuteAsync(@"
                DELETE FROM telegram_truck_sessions 
                WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                   OR UPPER(TRIM(regno)) = UPPER(TRIM(@DisplayReg));",
            new { CleanReg = cleanReg, DisplayReg = displayReg });

        // Both tables are cleared for this vehicle, whatever its stored spelling. This comes after
        // the notifications, which needed the old rows, and before the new rows are inserted.
        await conn.ExecuteAsync(@"
                DELETE FROM telegram_truck_mappings 
                WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                   OR UPPER(TRIM(regno)) = UPPER(TRIM(@DisplayReg));",
            new { CleanReg = cleanReg, DisplayReg = displayReg });

        // SINGLE-VEHICLE CONSTRAINT:
        // If this Telegram chat has other trucks bound to it, auto sign them out first
        var priorTrucks = (await conn.QueryAsync<string>(@"
                SELECT DISTINCT regno 
                FROM telegram_truck_sessions 
                WHERE telegram_chat_id = @NewChatId 
                  AND UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) != @CleanReg",
            new { NewChatId = newChatId, CleanReg = cleanReg })).ToList();

        // Prior trucks are read only from telegram_truck_sessions, and only by the normalised
        // comparison. Rows for the current vehicle were already deleted above.
        if (priorTrucks.Count > 0)
        {
            // Log each old truck session end into history
            foreach (var p in priorTrucks)
            {
                try
                {
                    // One SWITCHED_TRUCK history row per other registration, using the regno
                    // exactly as stored.
                    await conn.ExecuteAsync(@"
                            INSERT INTO telegram_truck_session_history 
                                (regno, telegram_chat_id, driver_name, action, created_at)
                            VALUES 
                                (@RegNo, @NewChatId, @NewDriver, 'SWITCHED_TRUCK', NOW());",
                        new { RegNo = p, NewChatId = newChatId, NewDriver = newDriverName });
                }
                catch { }
            }

            // Cleanly remove all other truck table/mapping bindings from this phone chat ID
            await conn.ExecuteAsync(@"
                    DELETE FROM telegram_truck_sessions 
                    WHERE telegram_chat_id = @NewChatId 
                      AND UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) != @CleanReg;",
                new { NewChatId = newChatId, CleanReg = cleanReg });

            // The legacy-table delete runs only inside this branch, so whether it runs depends on
            // the sessions query having found other trucks.
            await conn.ExecuteAsync(@"
                    DELETE FROM telegram_truck_mappings 
                    WHERE telegram_chat_id = @NewChatId 
                      AND UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) != @CleanReg;",
                new { NewChatId = newChatId, CleanReg = cleanReg });
        }

        // Insert new clean mapping
        await conn.ExecuteAsync(@"
                INSERT INTO telegram_truck_sessions (regno, telegram_chat_id, driver_name, paired_at, last_active_at)
                VALUES (@RegNo, @ChatId, @DriverName, NOW(), NOW())
                ON DUPLICATE KEY UPDATE 
                    telegram_chat_id = @ChatId,
                    driver_name = @DriverName,
                    paired_at = NOW(),
                    last_active_at = NOW();",
            new { RegNo = displayReg, ChatId = newChatId, DriverName = newDriverName });

        // Both upserts use displayReg as regno. On a duplicate key, the sessions row resets
        // paired_at, while the mappings row refreshes chat, username, name and updated_at but
        // keeps its original paired_at.
        await conn.ExecuteAsync(@"
                INSERT INTO telegram_truck_mappings (regno, telegram_chat_id, telegram_username, driver_name, paired_at, updated_at)
                VALUES (@RegNo, @ChatId, @Username, @DriverName, NOW(), NOW())
                ON DUPLICATE KEY UPDATE 
                    telegram_chat_id = @ChatId,
                    telegram_username = @Username,
                    driver_name = @DriverName,
                    updated_at = NOW();",
            new { RegNo = displayReg, ChatId = newChatId, Username = newFrom?.Username, DriverName = newDriverName });

        // Log sign in
        try
        {
            // Logged after both upserts, so a SIGNED_IN row appears only once the pairing is
            // saved.
            await conn.ExecuteAsync(@"
                    INSERT INTO telegram_truck_session_history 
                        (regno, telegram_chat_id, driver_name, action, created_at)
                    VALUES 
                        (@RegNo, @NewChatId, @NewDriver, 'SIGNED_IN', NOW());",
                new { RegNo = displayReg, NewChatId = newChatId, NewDriver = newDriverName });
        }
        catch { }

        // Lists every displaced driver name, joined with ", ".
        string handoverNote = oldDrivers.Count > 0 
            ? $"\n🔄 *Shift Handover:* Previous driver `{string.Join(", ", oldDrivers.Select(d => d.DriverName))}` has been signed out of this vehicle.\n" 
            : "";

        // Lists the other registrations this chat was moved off, in the form they were stored.
        string switchNote = priorTrucks.Count > 0 
            ? $"\nℹ️ *Note:* You were automatically signed out of previous vehicle `{string.Join(", ", priorTrucks)}`.\n" 
            : "";

        // Compose confirmation
        string msg = $"🚛 *Truck Cab Paired Successfully!*\n\n" +
                     $"*Vehicle:* `{displayReg}`{fleetStr}\n" +
                     $"*Driver:* `{newDriverName}`\n" +
                     $"*Tenant:* `{db}`\n" + 
                     handoverNote + 
                     switchNote +
                     $"\n✅ All loads, fuel orders, and washbay vouchers for `{displayReg}` will now arrive directly on this phone.\n\n" +
                     $"• To end your shift at any time, tap below or type `/signout`";

        // Callback data carries the tenant db and cleanReg, not displayReg, for example
        // "cab_signout:fleetdb:AB12CD". Telegram accepts at most 64 bytes of callback data, so the
        // tenant name and registration together must fit.
        var kb = new TelegramInlineKeyboardMarkup
        {
            InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
            {
                new List<TelegramInlineKeyboardButton>
                {
                    // Both buttons sit in one row, with sign-out first.
                    new TelegramInlineKeyboardButton { Text = "🚪 Sign Out / End Shift", CallbackData = "cab_signout:" + db + ":" + cleanReg },
                    new TelegramInlineKeyboardButton { Text = "📋 Cab Status", CallbackData = "cab_status:" + db + ":" + cleanReg }
                }
            }
        };

        // The confirmation goes out before the pre-trip check, so the driver sees the pairing
        // result first even if the prompt follows.
        await SendMessageAsync(botToken, newChatId, msg, kb);

        // Interrupt driver with pending pre-trip checklist!
        try
        {
            // Only an inspection dated today by the database server's CURDATE() and still PENDING
            // qualifies. It is matched on the normalised or raw registration, and the first id is
            // taken.
            var pTrip = await conn.QueryFirstOrDefaultAsync<int?>(
                @"SELECT id FROM pretrip_inspections 
                  WHERE (UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg OR UPPER(TRIM(regno)) = UPPER(TRIM(@RawReg)))
                    AND inspection_date = CURDATE() AND status = 'PENDING'
                  LIMIT 1;",
                new { CleanReg = cleanReg, RawReg = rawRegNo });
            
            // A null result or a non-positive id sends no prompt.
            if (pTrip != null && pTrip > 0)
            {
                string ptMsg = $"\n🌅 *DAILY VEHICLE PRE-TRIP INSPECTION REQUIRED*\n" +
                               $"────────────────────────\n" +
                               $"Vehicle `{displayReg}` has a pending daily pre-trip safety checklist.\n" +
                               $"Please complete your pre-trip inspection before moving the vehicle.";
                
                var ptKb = new TelegramInlineKeyboardMarkup
                {
                    InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                    {
                        new List<TelegramInlineKeyboardButton>
                        {
                            // The callback carries the inspection id, so the handler can open that
                            // exact record.
                            new TelegramInlineKeyboardButton { Text = "🚀 Start Pre-Trip Inspection", CallbackData = $"pretrip_start:{db}:{pTrip.Value}" }
                        }
                    }
                };
                // Sent as a separate message with its own single-button keyboard.
                await SendMessageAsync(botToken, newChatId, ptMsg, ptKb);
            }
        }
        catch { }

        // Reached even if the pre-trip lookup or prompt failed, since that block's exceptions are
        // swallowed.
        return true;
    }
}
