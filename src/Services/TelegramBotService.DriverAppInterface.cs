/*
 * Declares the service contract for Telegram messaging, truck-position polling, trip odometer
 * calculation and driver-app sync, and adds a helper that resolves the account and customer names
 * for a truck. The helper runs on a connection the caller has already opened and tries a fixed
 * chain of sources. The account is the company name. The customer comes from the sub code, then
 * the newest load matching the truck, then the truck's own record, then a second sub-code lookup,
 * and finally the fleet number or the account. Each query sits in its own try block with an empty
 * catch, so a failing query leaves its value empty and the chain moves on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Most operations report a success flag with a message. The two SendMessageAsync overloads
    /// differ in taking either a database name or a config string plus an explicit chat id.
    /// </summary>
    public interface ITelegramBotService
    {
        Task<(bool success, string message)> SendMessageAsync(string databaseName, string text);
        Task<(bool success, string message)> SendFilteredMessagesAsync(string databaseName, bool isDraymanAccount, bool forceSummary = false);
        Task<string?> StartBotPollingAsync(string databaseName);
        Task<(bool success, string message)> SendMessageAsync(string config, string chatId, string text);
        Task<(bool success, string message)> ValidateChannelAccessAsync(string config, string chatId);
        Task<(bool success, string message)> TestSqlDetailsAndSendAsync(string databaseName, string chatId);
        Task ProcessTruckPositionPollingAsync(string databaseName);
        Task ProcessTruckPositionPollingForAllDatabasesAsync();
        /// <summary>
        /// Returns total, running and idle distance plus a status string for one truck between two
        /// time strings, using a connection supplied by the caller.
        /// </summary>
        Task<(decimal totalKm, decimal runningKm, decimal idleKm, string tripStatus)> CalculateTripOdometerAsync(IDbConnection conn, string db, string regNo, string startTimeStr, string endTimeStr, bool isSyncFinished);

        // DriverApp Sync Methods
        void SetDriverAppShell(DriverApp.DriverAppShell shell);
        Task<(bool success, string message)> SyncExpensesToFoxProAsync(string databaseName, List<ExpenseDto> expenses, string user);
        Task<(bool success, string message)> SyncOdometerToFoxProAsync(string databaseName, List<OdometerDto> odometers, string user, decimal localCumulativeBalance);
        Task<(bool success, string message)> RectifyFoxProAssignmentAsync(string databaseName, string loadConNoCumKey, string truckEx, string subEx, string fleetEx, string waybillEx, int modifiedEx, string historicalWaybillFileName);
        Task<(bool success, string message)> UpdateWaybillStorageLocationAsync(string databaseName, string loadConNoCumKey, string storedIn);
        Task<(bool success, string message)> DispatchDriverSosAsync(string databaseName, string driverName, string contactNo, string lastKnownLocation);
    }

    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Both returned strings are non-null. The customer stays empty only when every lookup
        /// misses and there is neither a fleet number nor a company name.
        /// </summary>
        private async Task<(string account, string customer)> ResolveTfnAccountAndCustomerAsync(IDbConnection conn, string db, string subCode, string horseRegNo, string fleetNo)
        {
            string account = "";
            try
            {
                var company = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT COMPANYNAME, companyname FROM companyinfo LIMIT 1;");
                if (company != null)
                {
                    // Falls back to the lower-case column only when the upper-case one is null. A
                    // blank or whitespace name leaves account empty.
                    string cname = (string)company.COMPANYNAME ?? (string)company.companyname;
                    if (!string.IsNullOrWhiteSpace(cname))
                    {
                        account = cname.Trim();
                    }
                }
            }
            catch { }

            string customer = "";
            string cleanSubCode = (subCode ?? "").Trim();
            // A sub code of "999999" is skipped here. It can still be used by the later lookup,
            // which rejects only the "OWN FLEET" name.
            if (!string.IsNullOrWhiteSpace(cleanSubCode) && !cleanSubCode.Equals("999999", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var sub = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT CRNAME FROM subgeneralinfo WHERE CRNUMBER = @Code LIMIT 1;", new { Code = cleanSubCode });
                    if (sub != null && sub.CRNAME != null && !string.IsNullOrWhiteSpace((string)sub.CRNAME))
                    {
                        customer = ((string)sub.CRNAME).Trim();
                    }
                }
                catch { }
            }

            // The registration has its spaces and hyphens removed and is upper-cased, matching the
            // normalisation the SQL applies to the column; for example "ab 12-3cd" becomes
            // "AB123CD". The fleet number is only trimmed.
            string cleanReg = (horseRegNo ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
            string cleanFleet = (fleetNo ?? "").Trim();

            if (string.IsNullOrWhiteSpace(customer))
            {
                if (!string.IsNullOrWhiteSpace(cleanReg) || !string.IsNullOrWhiteSpace(cleanFleet))
                {
                    try
                    {
                        // The != '' guards stop an empty input from matching rows whose column is
                        // also empty. Ordering by loadconno descending picks the most recent
                        // matching load.
                        var load = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT c.DEB_NAME, l.CLIENTNAME 
                        FROM loadcons l
                        LEFT JOIN clients c ON l.debcode = c.DEB_CODE
                        WHERE ((UPPER(REPLACE(REPLACE(COALESCE(l.regno, ''), ' ', ''), '-', '')) = @CleanReg AND @CleanReg != '')
                            OR (UPPER(TRIM(COALESCE(l.fleetno, ''))) = @CleanFleet AND @CleanFleet != ''))
                        ORDER BY l.loadconno DESC LIMIT 1;", new { CleanReg = cleanReg, CleanFleet = cleanFleet });

                        if (load != null)
                        {
                            string debName = (load.DEB_NAME?.ToString() ?? "").Trim();
                            string cliName = (load.CLIENTNAME?.ToString() ?? "").Trim();
                            // Prefers the debtor name reached through the left join to clients. It
                            // uses the load's own client name when no debtor matched or the debtor
                            // name is blank.
                            customer = !string.IsNullOrWhiteSpace(debName) ? debName : cliName;
                        }
                    }
                    catch { }
                }
            }

            if (string.IsNullOrWhiteSpace(customer))
            {
                if (!string.IsNullOrWhiteSpace(cleanReg) || !string.IsNullOrWhiteSpace(cleanFleet))
                {
                    try
                    {
                        // Runs only when the load lookup gave no name. It joins the truck to its
                        // sub record and excludes trucks carrying the "999999" code.
                        var truck = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT s.CRNAME 
                        FROM truckinfo t
                        INNER JOIN subgeneralinfo s ON t.CRNUMBER = s.CRNUMBER
                        WHERE ((UPPER(REPLACE(REPLACE(COALESCE(t.REGISTRATIONO, ''), ' ', ''), '-', '')) = @CleanReg AND @CleanReg != '')
                            OR (UPPER(TRIM(COALESCE(t.FLEETNO, ''))) = @CleanFleet AND @CleanFleet != ''))
                          AND t.CRNUMBER != '999999'
                        LIMIT 1;", new { CleanReg = cleanReg, CleanFleet = cleanFleet });

                        if (truck != null && truck.CRNAME != null && !string.IsNullOrWhiteSpace((string)truck.CRNAME))
                        {
                            customer = ((string)truck.CRNAME).Trim();
                        }
                    }
                    catch { }
                }
            }

            // Repeats the first sub-code query without its "999999" exclusion but rejects a name
            // of "OWN FLEET", ignoring case. For a "999999" code, this is the only sub-code lookup
            // that runs.
            if (string.IsNullOrWhiteSpace(customer) && !string.IsNullOrWhiteSpace(cleanSubCode))
            {
                try
                {
                    var sub = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT CRNAME FROM subgeneralinfo WHERE CRNUMBER = @Code LIMIT 1;", new { Code = cleanSubCode });
                    if (sub != null && sub.CRNAME != null && !string.IsNullOrWhiteSpace((string)sub.CRNAME) && !string.Equals(((string)sub.CRNAME).Trim(), "OWN FLEET", StringComparison.OrdinalIgnoreCase))
                    {
                        customer = ((string)sub.CRNAME).Trim();
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(customer))
            {
                // This is the last resort: with nothing found, a fleet of "T12" gives customer
                // "T12", and with no fleet the company name is reused.
                customer = !string.IsNullOrWhiteSpace(cleanFleet) ? cleanFleet : account;
            }

            return (account, customer);
        }
    }
}
