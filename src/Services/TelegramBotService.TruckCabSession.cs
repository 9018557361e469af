/*
 * Looks up the Telegram pairing for one truck registration in a company database and maps the
 * matching row into a TelegramTruckSessionDto. It awaits EnsureTruckSessionHistoryTableAsync
 * before any query. It then reads telegram_truck_sessions first and telegram_truck_mappings only
 * when that finds nothing. Both queries match the registration with spaces and dashes removed and
 * case ignored, or the trimmed raw value. Which table answered decides the column names used for
 * phone and last activity.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Models;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TelegramBotService : ITelegramBotService
{
    public async Task<TelegramTruckSessionDto?> GetTruckCabSessionAsync(
        string? companyDb, 
        string regno)
    {
        // A null or whitespace companyDb falls back to the factory's default DatabaseName.
        using var db = _dbConnectionFactory.CreateConnectionForDatabase(
            string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb
        );

        await EnsureTruckSessionHistoryTableAsync(db);

        // Normalises the registration for the SQL comparison, e.g. "ab 12-cd" becomes "AB12CD".
        var cleanReg = regno.Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();
        
        // 1. Preferred: Truck Session History (Table created and managed by this service).
        //    Fall back to the truck mappings table when no session is found.
        dynamic? truckSession = await db.QueryFirstOrDefaultAsync<dynamic>(
            @"
                SELECT *
                FROM telegram_truck_sessions
                WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                   OR UPPER(TRIM(regno)) = UPPER(TRIM(@RegNo))
                LIMIT 1;",
            new { CleanReg = cleanReg, RegNo = regno });

        var usedMappingFallback = false;

        if (truckSession == null)
        {
            truckSession = await db.QueryFirstOrDefaultAsync<dynamic>(
                @"
                    SELECT *
                    FROM telegram_truck_mappings
                    WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                       OR UPPER(TRIM(regno)) = UPPER(TRIM(@RegNo))
                    LIMIT 1;",
                new { CleanReg = cleanReg, RegNo = regno });

            // The flag is set even when the fallback also finds nothing; that case returns null
            // just below, so the flag is never read.
            usedMappingFallback = true;
        }

        if (truckSession == null)
        {
            return null;
        }

        // Dapper's dynamic rows implement IDictionary<string, object>, which lets columns be read
        // by name and lets each table's differing columns be handled.
        IDictionary<string, object>? row = truckSession as IDictionary<string, object>;
        if (row == null)
        {
            return null;
        }

        // A missing column leaves chatIdValue null, so a missing column and a NULL chat id both
        // return null.
        row.TryGetValue("telegram_chat_id", out var chatIdValue);
        if (chatIdValue == null || chatIdValue == DBNull.Value)
        {
            return null;
        }

        row.TryGetValue("regno", out var sessionRegNo);
        row.TryGetValue("driver_name", out var sessionDriverName);

        string? driverPhone = null;
        // The mapping table stores the phone as phone_number, while the session table uses
        // driver_phone.
        if (usedMappingFallback)
        {
            if (row.TryGetValue("phone_number", out var phoneNumber) && phoneNumber != null && phoneNumber != DBNull.Value)
                driverPhone = phoneNumber.ToString();
        }
        else
        {
            if (row.TryGetValue("driver_phone", out var phone) && phone != null && phone != DBNull.Value)
                driverPhone = phone.ToString();
        }

        DateTime? pairedAt = null;
        if (row.TryGetValue("paired_at", out var pairedAtValue) && pairedAtValue != null && pairedAtValue != DBNull.Value)
            pairedAt = Convert.ToDateTime(pairedAtValue);

        DateTime? lastActiveAt = null;
        // Mapping rows have no last_active_at column, so updated_at is read instead.
        var lastActiveColumn = usedMappingFallback ? "updated_at" : "last_active_at";
        if (row.TryGetValue(lastActiveColumn, out var lastActiveValue) && lastActiveValue != null && lastActiveValue != DBNull.Value)
            lastActiveAt = Convert.ToDateTime(lastActiveValue);

        // RegNo falls back to the caller's unnormalised regno. Paired is always true because only
        // rows with a chat id reach this point.
        var tripDto = new TelegramTruckSessionDto
        {
            RegNo = (sessionRegNo != null ? sessionRegNo.ToString() : null) ?? regno,
            TelegramChatId = Convert.ToInt64(chatIdValue),
            DriverName = sessionDriverName != null ? sessionDriverName.ToString() : null,
            DriverPhone = driverPhone,
            PairedAt = pairedAt,
            LastActiveAt = lastActiveAt,
            Paired = true
        };

        return tripDto;
    }
}
