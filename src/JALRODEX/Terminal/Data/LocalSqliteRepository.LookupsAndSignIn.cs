/*
 * Serves the terminal's offline lookups and sign-in checks from a local SQLite store. Settings and
 * most lists are JSON values read by key through GetKvAsync, while debtors, vehicles and drivers
 * come from cache tables queried with Dapper. Several readers return built-in defaults when the
 * stored value is missing or empty, so callers get usable data before a first sync. The sign-in
 * checks are layered: attendant number and password against the attendant list, support or
 * supervisor PINs against SecurityEngine and the stored support_auth record, and work-email users
 * against password hashes in the synced snapshot. Members that touch the store open and dispose
 * their own connection per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Core.Engines;
using Talnomex.Dashboard.Backend.Services;

namespace JALRODEX.Terminal.Data;

public partial class LocalSqliteRepository
{
    public async Task<List<WashbayDepot>> GetAllFuelDepotsAsync()
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        // A missing or null fuel_depots value becomes an empty list, so callers can enumerate the
        // result without a null check.
        var depots = await GetKvAsync<List<WashbayDepot>>(conn, "fuel_depots") ?? new List<WashbayDepot>();
        return depots;
    }

    public async Task<decimal> GetActiveDepotDieselPriceAsync()
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        var price = await GetKvAsync<decimal>(conn, "active_fuel_price");
        // Any stored price of zero or below falls back to 22.50. For example, a stored 0 returns
        // 22.50 and a stored 24.10 returns 24.10.
        return price > 0 ? price : 22.50m;
    }

    public async Task<List<Attendant>> GetAttendantsAsync()
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        var attendants = await GetKvAsync<List<Attendant>>(conn, "attendants");
        // The stored list is used only when it has at least one entry. Otherwise two built-in
        // attendants are returned, so a terminal that has never synced still has someone to sign
        // in as.
        if (attendants != null && attendants.Count > 0)
        {
            return attendants;
        }
        return new List<Attendant>
        {
            new() { AttNo = "1", AttName = "Supervisor", Password = "123", IsSupervisor = false },
            new() { AttNo = "2", AttName = "Day Attendant", Password = "123", IsSupervisor = false }
        };
    }

    public async Task<Attendant> VerifyAttendantOfflineAsync(string attNo, string password)
    {
        // Null inputs become empty and surrounding whitespace is removed, so " 1 " matches
        // attendant "1".
        var cleanNo = (attNo ?? string.Empty).Trim();
        var cleanPass = (password ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(cleanNo) || string.IsNullOrWhiteSpace(cleanPass))
        {
            throw new InvalidOperationException("Please Enter Attendant User And Password");
        }

        var attendants = await GetAttendantsAsync();
        // The number is compared case-insensitively and the password case-sensitively, both
        // against trimmed stored values. If several entries match, the first one in list order is
        // returned.
        var matched = attendants.FirstOrDefault(a =>
            string.Equals(a.AttNo.Trim(), cleanNo, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(a.Password.Trim(), cleanPass, StringComparison.Ordinal));

        if (matched == null)
        {
            throw new InvalidOperationException("Invalid Attendant User And/Or Password");
        }

        return matched;
    }

    /// <summary>
    /// Returns true as soon as one of three checks passes, in this order: the SecurityEngine
    /// fallback, the stored support_auth hash, then any supervisor attendant's password. Blank
    /// input returns false without opening the store.
    /// </summary>
    public async Task<bool> VerifySupportOrSupervisorPinOfflineAsync(string candidatePin)
    {
        if (string.IsNullOrWhiteSpace(candidatePin))
        {
            return false;
        }

        var clean = candidatePin.Trim();
        // The environment flag is true only when ASPNETCORE_ENVIRONMENT equals Development,
        // ignoring case. It is passed to the fallback validator together with the local clock.
        bool isDev = string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase);

        if (SecurityEngine.ValidateSupportPinFallback(clean, DateTime.Now, isDevelopment: isDev))
        {
            return true;
        }

        using var conn = await _sqliteDb.OpenConnectionAsync();
        var supportVal = await GetKvAsync<JsonElement>(conn, "support_auth");
        // Only an object-shaped value is inspected. Any other kind, such as an undefined default
        // element, skips straight to the supervisor check.
        if (supportVal.ValueKind == JsonValueKind.Object)
        {
            // A missing or null Date or Hash becomes an empty string. A blank hash skips
            // verification, so an empty record can never match.
            var storedDate = supportVal.TryGetProperty("Date", out var d) ? d.GetString() ?? "" : "";
            var storedHash = supportVal.TryGetProperty("Hash", out var h) ? h.GetString() ?? "" : "";
            if (!string.IsNullOrWhiteSpace(storedHash) && SecurityEngine.VerifyStoredSupportValue(clean, storedHash, storedDate))
            {
                return true;
            }
        }

        var attendants = await GetAttendantsAsync();
        // Only attendants flagged IsSupervisor count. The candidate is compared case-sensitively
        // with each trimmed stored password.
        return attendants.Any(a => a.IsSupervisor && string.Equals(a.Password.Trim(), clean, StringComparison.Ordinal));
    }

    /// <summary>
    /// Runs the same first two checks as the combined PIN check but stops there, so a supervisor's
    /// attendant password cannot satisfy it. The support work-email sign-in relies on this narrower
    /// rule.
    /// </summary>
    private async Task<bool> VerifySupportDailyPasswordOnlyOfflineAsync(string candidatePassword)
    {
        if (string.IsNullOrWhiteSpace(candidatePassword))
        {
            return false;
        }

        var clean = candidatePassword.Trim();
        bool isDev = string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase);

        if (SecurityEngine.ValidateSupportPinFallback(clean, DateTime.Now, isDevelopment: isDev))
        {
            return true;
        }

        using var conn = await _sqliteDb.OpenConnectionAsync();
        var supportVal = await GetKvAsync<JsonElement>(conn, "support_auth");
        if (supportVal.ValueKind == JsonValueKind.Object)
        {
            var storedDate = supportVal.TryGetProperty("Date", out var d) ? d.GetString() ?? "" : "";
            var storedHash = supportVal.TryGetProperty("Hash", out var h) ? h.GetString() ?? "" : "";
            if (!string.IsNullOrWhiteSpace(storedHash) && SecurityEngine.VerifyStoredSupportValue(clean, storedHash, storedDate))
            {
                return true;
            }
        }

        return false;
    }

    public async Task<List<ShiftWorkEmailUserLookup>> GetWorkEmailUsersOfflineAsync()
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        var snapshot = await GetKvAsync<List<WorkEmailSnapshotItem>>(conn, "workemail_users") ?? new List<WorkEmailSnapshotItem>();
        // A blank UserName falls back to UserCode for display.
        var list = snapshot.Select(u => new ShiftWorkEmailUserLookup
        {
            UserCode = u.UserCode,
            UserName = string.IsNullOrWhiteSpace(u.UserName) ? u.UserCode : u.UserName,
            Email = u.Email,
            DisplayLabel = CloudRepository.FormatWorkEmailDisplayLabel(u.UserCode, u.UserName, u.Email)
        }).ToList();

        // A built-in SUPPORT entry is appended when no snapshot user has that code (ignoring
        // case). This keeps the support option in the list even when the snapshot is empty.
        if (!list.Any(u => string.Equals(u.UserCode, "SUPPORT", StringComparison.OrdinalIgnoreCase)))
        {
            list.Add(new ShiftWorkEmailUserLookup 
            { 
                UserCode = "SUPPORT", 
                UserName = "Talnomex Support", 
                Email = "support@vendor-support.example", 
                DisplayLabel = "Talnomex Support (SUPPORT)" 
            });
        }
        return list;
    }

    public async Task<ShiftUserAuthResult> AuthenticateWorkEmailUserOfflineAsync(string userIdentifier, string password)
    {
        // The identifier must contain non-whitespace characters, but the password only has to be
        // non-empty. Whitespace may be part of a password; trimmed retries happen later.
        if (string.IsNullOrWhiteSpace(userIdentifier) || string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Please enter both your Email Address / User Code and Password.");
        }

        var rawIdentifier = userIdentifier.Trim();
        var cleanIdentifier = rawIdentifier.Replace(" ", "");

        // Support identifiers are handled before the snapshot is read, so support sign-in works
        // even on a directory that has never synced. The password is passed untrimmed; the helper
        // trims it itself.
        if (string.Equals(cleanIdentifier, "SUPPORT", StringComparison.OrdinalIgnoreCase) || 
            string.Equals(cleanIdentifier, "support@vendor-support.example", StringComparison.OrdinalIgnoreCase))
        {
            var isValid = await VerifySupportDailyPasswordOnlyOfflineAsync(password);
            if (!isValid)
            {
                throw new InvalidOperationException("Invalid email address / user code or password.");
            }
            return new ShiftUserAuthResult 
            { 
                UserCode = "SUPPORT", 
                UserName = "Talnomex Support", 
                Email = "support@vendor-support.example", 
                DisplayLabel = "Talnomex Support (SUPPORT)" 
            };
        }

        using var conn = await _sqliteDb.OpenConnectionAsync();
        var snapshot = await GetKvAsync<List<WorkEmailSnapshotItem>>(conn, "workemail_users") ?? new List<WorkEmailSnapshotItem>();

        if (snapshot.Count == 0)
        {
            throw new InvalidOperationException("Offline user directory has not synced yet. Please connect to the internet once to sync Talnomex workemail users.");
        }

        // A user is a candidate when their code matches the space-stripped identifier, their email
        // matches the raw or space-stripped form, or their name matches the raw form. Candidates
        // are ranked: code matches first, stripped-email matches next, everything else last.
        // OrderBy is stable, so snapshot order is kept within a rank. For example, if "A1" is one
        // user's code and another user's name, the code holder is tried first.
        var matchList = snapshot
            .Where(u => 
                string.Equals((u.UserCode ?? "").Trim(), cleanIdentifier, StringComparison.OrdinalIgnoreCase) ||
                string.Equals((u.Email ?? "").Trim(), rawIdentifier, StringComparison.OrdinalIgnoreCase) ||
                string.Equals((u.Email ?? "").Replace(" ", "").Trim(), cleanIdentifier, StringComparison.OrdinalIgnoreCase) ||
                string.Equals((u.UserName ?? "").Trim(), rawIdentifier, StringComparison.OrdinalIgnoreCase))
            .OrderBy(u => 
                string.Equals((u.UserCode ?? "").Trim(), cleanIdentifier, StringComparison.OrdinalIgnoreCase) ? 0 :
                string.Equals((u.Email ?? "").Replace(" ", "").Trim(), cleanIdentifier, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ToList();

        if (matchList.Count == 0)
        {
            throw new InvalidOperationException("Invalid email address / user code or password.");
        }

        // Candidates are tried in rank order, and the first whose password verifies wins.
        foreach (var user in matchList)
        {
            bool isMatch = false;
            // The current hash is tried before the legacy hash. Each hash is retried with the
            // trimmed password only when the entered password had surrounding whitespace, so "pass
            // " is tried as "pass " and then as "pass".
            if (!string.IsNullOrWhiteSpace(user.PasswordHash))
            {
                isMatch = Talnomex.Dashboard.Backend.Services.PasswordHasherService.VerifyPassword(password, user.PasswordHash, out _);
                if (!isMatch && password != password.Trim())
                {
                    isMatch = Talnomex.Dashboard.Backend.Services.PasswordHasherService.VerifyPassword(password.Trim(), user.PasswordHash, out _);
                }
            }

            if (!isMatch && !string.IsNullOrWhiteSpace(user.LegacyPasswordHash))
            {
                isMatch = Talnomex.Dashboard.Backend.Services.PasswordHasherService.VerifyPassword(password, user.LegacyPasswordHash, out _);
                if (!isMatch && password != password.Trim())
                {
                    isMatch = Talnomex.Dashboard.Backend.Services.PasswordHasherService.VerifyPassword(password.Trim(), user.LegacyPasswordHash, out _);
                }
            }

            if (isMatch)
            {
                // A correct password on an account with neither dashboard nor mobile access throws
                // immediately, without trying later candidates.
                if (!user.AccessDashboard && !user.AccessMobileApp)
                {
                    throw new InvalidOperationException("Your user account does not have permission to access Talnomex Dashboard. Please contact your system administrator.");
                }

                return new ShiftUserAuthResult
                {
                    UserCode = user.UserCode,
                    UserName = string.IsNullOrWhiteSpace(user.UserName) ? user.UserCode : user.UserName,
                    Email = user.Email,
                    DisplayLabel = CloudRepository.FormatWorkEmailDisplayLabel(user.UserCode, user.UserName, user.Email)
                };
            }
        }

        // A wrong password gets the same message as an unknown identifier.
        throw new InvalidOperationException("Invalid email address / user code or password.");
    }

    public async Task<List<WashbayDebtorLookup>> GetDebtorsAsync()
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        // Rows arrive ordered by subname. Each row carries the debtor as JSON plus a separate
        // pending offline amount.
        var rows = await conn.QueryAsync<dynamic>("SELECT json_data AS JsonData, offline_pending_amount AS OfflineAmt FROM cache_debtors ORDER BY subname ASC;");
        var list = new List<WashbayDebtorLookup>();
        foreach (var r in rows)
        {
            string json = r.JsonData;
            // Rows whose JSON deserializes to null are dropped. A null pending amount is treated
            // as 0.
            var debtor = JsonSerializer.Deserialize<WashbayDebtorLookup>(json, _jsonOpts);
            if (debtor != null)
            {
                debtor.OfflinePendingOrders = Convert.ToDecimal(r.OfflineAmt ?? 0.0);
                list.Add(debtor);
            }
        }

        // If no CASH debtor exists, a built-in one is inserted at the top. If one exists, the list
        // is re-sorted with CASH first and the rest by SubName using the .NET default string
        // comparer, which can order names differently from SQLite.
        if (!list.Any(d => string.Equals(d.SubCode, "CASH", StringComparison.OrdinalIgnoreCase)))
        {
            list.Insert(0, new WashbayDebtorLookup { SubCode = "CASH", SubName = "WALK-IN / CASH CUSTOMER", FuelmanProcess = 2 });
        }
        else
        {
            list = list.OrderBy(d => string.Equals(d.SubCode, "CASH", StringComparison.OrdinalIgnoreCase) ? 0 : 1).
                        ThenBy(d => d.SubName).ToList();
        }

        return list;
    }

    public async Task<List<WashbayVehicleLookup>> GetDebtorVehiclesAsync(string subCode)
    {
        // A blank code returns an empty list without opening a connection.
        if (string.IsNullOrWhiteSpace(subCode))
            return new List<WashbayVehicleLookup>();

        using var conn = await _sqliteDb.OpenConnectionAsync();
        // Both sides are trimmed and upper-cased, so the match ignores case and surrounding
        // spaces.
        var query = @"
            SELECT regno AS RegistrationNo, fleetno AS FleetNo, subcode AS SubCode
            FROM cache_vehicles
            WHERE UPPER(TRIM(subcode)) = UPPER(TRIM(@Sub))
            ORDER BY regno ASC;";
        var rows = await conn.QueryAsync<WashbayVehicleLookup>(query, new { Sub = subCode.Trim() });
        return rows.ToList();
    }

    public async Task<List<FuelDriverLookup>> GetDebtorDriversAsync(string subCode)
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        var target = (subCode ?? string.Empty).Trim();
        // @Sub is already trimmed, so only the column is trimmed in SQL. A null or blank code
        // matches drivers with a blank subcode, and the code 999999 also returns drivers with a
        // blank subcode. At most 500 rows come back, ordered by first names.
        var queryStr = @"
            SELECT driverno AS DriverNo, firstnames AS FirstNames
            FROM cache_drivers
            WHERE UPPER(TRIM(subcode)) = UPPER(@Sub)
               OR (@Sub = '999999' AND TRIM(subcode) IN ('', '999999'))
            ORDER BY firstnames ASC
            LIMIT 500;";
        var rows = await conn.QueryAsync<FuelDriverLookup>(queryStr, new { Sub = target });
        return rows.ToList();
    }

    public async Task<List<WashTypeTariff>> GetWashTariffsAsync()
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        var tariffs = await GetKvAsync<List<WashTypeTariff>>(conn, "wash_tariffs");
        // With no stored tariffs, two built-in wash types are returned, stamped with the
        // configured depot code.
        if (tariffs != null && tariffs.Count > 0)
        {
            return tariffs;
        }

        return new List<WashTypeTariff>
        {
            new() { WashTypeId = 1, WashTypeName = "Truck Full Wash (Rigid / Horse)", DepotCode = _cloudSettings.DepotCode, StdPrice = 450m, DebSubPrice = 450m, CostPrice = 350m },
            new() { WashTypeId = 2, WashTypeName = "Superlink Combo Wash (Horse + 2 Trailers)", DepotCode = _cloudSettings.DepotCode, StdPrice = 850m, DebSubPrice = 850m, CostPrice = 650m }
        };
    }

    /// <summary>
    /// Thin forwarders to the shared readers. The fuel and washbay debtor names return the same
    /// list, and VerifySupportPasswordOfflineAsync also accepts supervisor passwords because it
    /// forwards to the combined check.
    /// </summary>
    public Task<CompanyInfo?> GetCompanyInfoOfflineAsync() => GetCompanyInfoAsync();
    public Task<WashbayDepot?> GetDepotSettingsOfflineAsync(int? depotCode = null) => GetDepotSettingsAsync(depotCode);
    public Task<List<WashbayDepot>> GetAllDepotsOfflineAsync() => GetAllDepotsAsync();
    public Task<List<WashbayDepot>> GetAllFuelDepotsOfflineAsync() => GetAllFuelDepotsAsync();
    public Task<decimal> GetActiveDepotDieselPriceOfflineAsync() => GetActiveDepotDieselPriceAsync();
    public Task<List<Attendant>> GetAttendantsOfflineAsync() => GetAttendantsAsync();
    public Task<bool> VerifySupportPasswordOfflineAsync(string pin) => VerifySupportOrSupervisorPinOfflineAsync(pin);
    public Task<List<WashbayDebtorLookup>> GetFuelDebtorsOfflineAsync() => GetDebtorsAsync();
    public Task<List<WashbayDebtorLookup>> GetWashbayDebtorsOfflineAsync() => GetDebtorsAsync();
    public Task<List<WashbayVehicleLookup>> GetDebtorVehiclesOfflineAsync(string subCode) => GetDebtorVehiclesAsync(subCode);
}
