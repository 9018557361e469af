/*
 * Sends a Telegram alert to a truck's driver when a diesel order failed its TFN push, so the
 * driver does not refuel against it. The method resolves the bot token and company database,
 * checks the company-wide Telegram toggle, then loads the order with its depot name and stored TFN
 * error. It finds a chat ID in a fixed order: an explicit target chat, then the latest truck
 * session, then saved truck mappings, then a driver phone mapping. Every outcome, including early
 * exits, comes back as a TelegramDispatchResult whose Message explains what happened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TelegramBotService : ITelegramBotService
{
    public async Task<TelegramDispatchResult> DispatchTfnFailureToDriverAsync(string companyDb, int orderNo, string? errorMessage = null, long? targetChatId = null)
    {
        // A blank company database name falls back to the connection factory's default database,
        // and that same name is used for both the credential lookup and the connection.
        string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
        var (token, _, _) = await ResolveBotCredentialsAsync(db);

        // The result starts as a failure with empty recipient lists, so every early return below
        // only needs to set Message.
        var result = new TelegramDispatchResult
        {
            Success = false,
            RecipientType = "DRIVER",
            RecipientNames = new List<string>(),
            SentChatIds = new List<long>()
        };

        if (string.IsNullOrWhiteSpace(token))
        {
            result.Message = "Telegram Bot Token is not configured for this company.";
            return result;
        }

        using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

        // 1. CHECK MASTER INTEGRATION TOGGLE
        var company = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT telegram_enabled FROM companyinfo LIMIT 1;");
        // Only an explicit "N" (any case) disables sending; a missing companyinfo row still lets
        // the alert go out.
        if (company != null && string.Equals((string)company.telegram_enabled, "N", StringComparison.OrdinalIgnoreCase))
        {
            result.Message = "Telegram integration is disabled in company settings.";
            return result;
        }

        // 2. FETCH DIESEL ORDER & ERROR TRACE
        var order = await conn.QueryFirstOrDefaultAsync<dynamic>(
            @"
                SELECT dt.ODERNO, dt.HORSEREGNO, dt.FLEETNO, dt.ORDERLITER, dt.DEPOTPRICE, dt.ORDERAMOUNT, 
                       dt.DEPOTCODE, COALESCE(d.DEPOTNAME, dt.DEPOTCODE) AS DEPOTNAME, dt.ORDERDATE, dt.ORDERTIME, dt.DRIVERNUMBER,
                       dt.tfnerrormsg, dt.tfnpushed, dt.tfnorderno
                FROM dieseltrans dt
                LEFT JOIN diesel_depots d ON dt.DEPOTCODE = d.DEPOTCODE
                WHERE dt.ODERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });

        if (order == null)
        {
            result.Message = $"Diesel order #{orderNo} not found.";
            return result;
        }

        // Null columns become empty strings so the string work and SQL parameters below never see
        // null; fleetStr adds " (FLEET)" to the vehicle line only when a fleet number exists.
        string horseReg = (string)(order.HORSEREGNO ?? "");
        string fleetNo = (string)(order.FLEETNO ?? "");
        string fleetStr = !string.IsNullOrWhiteSpace(fleetNo) ? $" ({fleetNo})" : "";

        string depotName = (string)(order.DEPOTNAME?.ToString() ?? (order.DEPOTCODE != null ? $"Depot #{order.DEPOTCODE}" : "Fuel Depot"));
        decimal liters = Convert.ToDecimal(order.ORDERLITER ?? 0);
        string driverCodeOrNum = (string)(order.DRIVERNUMBER ?? "");
        
        // A missing order date shows today's date in the alert instead.
        string orderDateStr = order.ORDERDATE != null
            ? Convert.ToDateTime(order.ORDERDATE).ToString("yyyy-MM-dd")
            : DateTime.Today.ToString("yyyy-MM-dd");

        // A caller-supplied error message takes priority over the tfnerrormsg stored on the order,
        // and a generic rejection text is used when neither is present.
        string errReason = string.IsNullOrWhiteSpace(errorMessage)
            ? (string)(order.tfnerrormsg?.ToString() ?? "Authorization rejected by TFN API.")
            : errorMessage;
            
        // Clean up common TFN error codes to friendly diagnostics
        if (errReason.Contains("not associated with product", StringComparison.OrdinalIgnoreCase))
        {
            // The friendlier wording replaces the whole raw message, so the original TFN text is
            // not included in the alert.
            errReason = "TFN Product Type Mismatch: Depot fuel product is not associated with customer account.";
        }

        // 3. RESOLVE RECIPIENT CHAT ID
        long? sendChatId = null;
        string recipientLabel = "";
        string driverDisplayName = "";

        // A) Targeted chat ID (direct debug to specific user)
        if (targetChatId.HasValue && targetChatId.Value > 0)
        {
            // Only a positive target chat ID is used; zero or a negative value falls through to
            // the truck and driver lookups.
            sendChatId = targetChatId.Value;
            recipientLabel = "direct user chat";
        }
        else
        {
            // B) Strategy 1: Find active truck cab session by paired registration (pairs Driver ↔ Vehicle)
            string cleanReg = horseReg.Replace(" ", "").Replace("-", "").ToUpperInvariant();
            // Matches the registration either after removing spaces and dashes ("ab 12-34" becomes
            // "AB1234") or after trimming, and takes the most recently active session when several
            // match.
            var session = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT telegram_chat_id, driver_name 
                    FROM telegram_truck_sessions 
                    WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                       OR UPPER(TRIM(regno)) = UPPER(TRIM(@RegNo))
                    ORDER BY last_active_at DESC LIMIT 1;", new { CleanReg = cleanReg, RegNo = horseReg });

            // A session row with a null chat ID counts as no match, so the persisted mappings are
            // tried next, newest update first.
            if (session == null || session.telegram_chat_id == null)
            {
                // B2) Fallback: Check persisted truck plate mappings
                session = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT telegram_chat_id, driver_name 
                        FROM telegram_truck_mappings 
                        WHERE UPPER(REPLACE(REPLACE(regno, ' ', ''), '-', '')) = @CleanReg
                           OR UPPER(TRIM(regno)) = UPPER(TRIM(@RegNo))
                        ORDER BY updated_at DESC LIMIT 1;", new { CleanReg = cleanReg, RegNo = horseReg });
            }

            if (session != null && session.telegram_chat_id != null)
            {
                sendChatId = Convert.ToInt64(session.telegram_chat_id);
                // When the row has no driver name, the raw horse registration is shown as the
                // recipient name.
                driverDisplayName = (string?)(session.driver_name) ?? horseReg;
                recipientLabel = $"paired truck cab ({driverDisplayName})";
            }

            // C) Strategy 2: If no truck plate session found, try Driver Phone Mapping (in case driver's phone is linked)
            if (!sendChatId.HasValue)
            {
                string? driverPhone = null;
                if (!string.IsNullOrWhiteSpace(driverCodeOrNum))
                {
                    // DRIVERNUMBER is treated as a phone number only when it holds at least nine
                    // digits. "082 123 4567" gives ten digits and is used as the phone; a code
                    // such as "D17" gives two digits and triggers the drivers-table lookup
                    // instead.
                    string driverDigits = new string(driverCodeOrNum.Where(char.IsDigit).ToArray());
                    if (driverDigits.Length >= 9)
                    {
                        driverPhone = driverCodeOrNum;
                    }
                }

                // Lookup driver cell phone from drivers table (by multiple fields to ensure match)
                if (string.IsNullOrWhiteSpace(driverPhone))
                {
                    // Candidates match on driver number, full name, or normalised registration,
                    // with empty inputs excluded. The CASE ordering prefers a driver-number match,
                    // then a name match, then a registration match.
                    var drv = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT DRIVERCELL, 
                                   COALESCE(NULLIF(TRIM(FULLNAMES), ''), TRIM(CONCAT(COALESCE(DRIVERNAMES, ''), ' ', COALESCE(DRIVERSURENAME, '')))) AS DriverFullName
                            FROM drivers 
                            WHERE (DRIVERNO = @DriverNo AND @DriverNo != '')
                               OR (FULLNAMES = @DriverNo AND @DriverNo != '')
                               OR (UPPER(REPLACE(REPLACE(COALESCE(regno, ''), ' ', ''), '-', '')) = @CleanReg AND @CleanReg != '')
                            ORDER BY CASE 
                                WHEN DRIVERNO = @DriverNo AND @DriverNo != '' THEN 1
                                WHEN FULLNAMES = @DriverNo AND @DriverNo != '' THEN 2
                                ELSE 3
                            END
                            LIMIT 1;", new { DriverNo = driverCodeOrNum, CleanReg = cleanReg });

                    if (drv != null)
                    {
                        driverPhone = (string?)drv.DRIVERCELL;
                        // The display name uses FULLNAMES when it is not blank, otherwise first
                        // name plus surname.
                        driverDisplayName = (string?)drv.DriverFullName ?? driverCodeOrNum ?? "";
                    }
                }

                if (!string.IsNullOrWhiteSpace(driverPhone))
                {
                    // The phone is normalised before lookup because telegram_phone_mappings is
                    // keyed on phone_normalized; an empty normalised value skips the lookup.
                    var cleanNumber = NormalizePhoneNumber(driverPhone);
                    if (!string.IsNullOrWhiteSpace(cleanNumber))
                    {
                        var phoneMapping = await conn.QueryFirstOrDefaultAsync<dynamic>(
                            "SELECT telegram_chat_id, telegram_username, first_name, last_name FROM telegram_phone_mappings WHERE phone_normalized = @Norm LIMIT 1",
                            new { Norm = cleanNumber });

                        if (phoneMapping != null && phoneMapping.telegram_chat_id != null)
                        {
                            sendChatId = Convert.ToInt64(phoneMapping.telegram_chat_id);
                            // Names from the drivers table are kept. Otherwise the mapping's first
                            // and last name are used, then its Telegram username, then "Driver".
                            if (string.IsNullOrWhiteSpace(driverDisplayName))
                            {
                                driverDisplayName = $"{phoneMapping.first_name} {phoneMapping.last_name}".Trim();
                                if (string.IsNullOrWhiteSpace(driverDisplayName))
                                {
                                    driverDisplayName = (string?)phoneMapping.telegram_username ?? "Driver";
                                }
                            }
                            recipientLabel = $"driver phone mapping ({driverDisplayName})";
                        }
                    }
                }
            }
        }

        // A zero chat ID is treated the same as no chat ID. The failure is only logged as a
        // warning with the TFN error, and the driver is not told.
        if (sendChatId == null || sendChatId.Value == 0)
        {
            result.Success = false;
            result.Message = $"Fuel order #{orderNo} failed TFN push, but no paired driver / truck cab Telegram session was found for {horseReg}.";
            _logger.LogWarning("Fuel order #{OrderNo} failed TFN push ({Error}), but could not notify driver: truck cab {RegNo} is not paired on Telegram.", orderNo, errReason, horseReg);
            return result;
        }

        // 4. COMPOSE & SEND FAILURE ALERT
        string msg =
            $"⚠️ *FUEL ORDER NOT CREATED*\n" +
            $"────────────────────────\n" +
            $"*Order #:* {orderNo}\n" +
            $"*Vehicle:* `{horseReg}`{fleetStr}\n" +
            $"*Depot:* {depotName}\n" +
            (liters > 0 ? $"*Requested:* {liters:F1} Litres\n" : "") +
            $"*Date:* {orderDateStr}\n" +
            $"────────────────────────\n" +
            $"❌ *Reason / TFN Error:*\n" +
            $"{errReason}\n" +
            $"────────────────────────\n" +
            $"⛔ Your fuel order could not be successfully created with TFN.\n" +
            $"Please do *NOT* attempt to refuel with this order.\n" +
            $"Contact your fleet controller or operations desk for assistance.";

        // SendMessageAsync's boolean decides the outcome. Chat ID and recipient name are recorded
        // only on success, and a failed send leaves both lists empty and writes no log entry here.
        bool status = await SendMessageAsync(token, sendChatId.Value, msg);
        if (status)
        {
            result.Success = true;
            result.SentChatId = sendChatId.Value;
            result.SentChatIds.Add(sendChatId.Value);
            // An empty display name, for example when the chat came from an explicit target ID, is
            // reported as "Driver".
            result.RecipientNames.Add(!string.IsNullOrWhiteSpace(driverDisplayName) ? driverDisplayName : "Driver");
            result.Message = $"Dispatched TFN order failure alert to driver on Telegram ({recipientLabel}).";
            _logger.LogInformation("Dispatched TFN failure notification for Order #{OrderNo} to driver chat {ChatId} ({Label}).", orderNo, sendChatId.Value, recipientLabel);
        }
        else
        {
            result.Success = false;
            result.Message = $"Failed to send Telegram message to driver chat ID {sendChatId.Value}.";
        }

        return result;
    }
}
