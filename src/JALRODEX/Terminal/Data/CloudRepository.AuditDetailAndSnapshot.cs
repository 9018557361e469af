/*
 * Provides database helpers for washbay audit lines and GL code lookup, creates the sync,
 * yard-visit and shop-sales tables, and assembles a depot snapshot. BuildDepotSnapshotAsync opens
 * one connection, ensures the tables on it, then fills a DepotSnapshotDto from many lookups,
 * skipping the optional ones that fail. The table check is cached per database name in
 * _ensuredSyncDatabases, which is shared across calls, so the CREATE statements run once per
 * database unless they fail. The GL and audit helpers are static and use the caller's connection.
 */
using System.Collections.Concurrent;
using Dapper;
using MySqlConnector;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data;

public partial class CloudRepository
{
    /// <summary>
    /// Writes one audit detail line for a transaction and GL code, updating it if one exists and
    /// inserting it otherwise. It updates only the row with the highest AUTONO matching type,
    /// number, code and system type, so older duplicates are left as they are.
    /// </summary>
    private static async Task UpsertWashbayAuditTransDetailAsync(System.Data.IDbConnection conn, string tranType, string tranNo, string finCode, decimal debitAmount, decimal creditAmount, decimal qty, int systemType)
    {
        // A blank transaction number or GL code writes nothing and raises no error, so callers
        // cannot tell a skip from a write.
        if (string.IsNullOrWhiteSpace(tranNo) || string.IsNullOrWhiteSpace(finCode)) return;
        try
        {
            // Null or a non-positive value from this lookup falls through to the insert branch.
            var existingAuto = await conn.ExecuteScalarAsync<long?>(@"
                SELECT AUTONO
                FROM audittransdetail
                WHERE TRANTYPE = @TranType
                  AND TRANNO = @TranNo
                  AND FINCODE = @FinCode
                  AND SYSTEMTYPE = @SystemType
                ORDER BY AUTONO DESC
                LIMIT 1;",
                new { TranType = tranType, TranNo = tranNo, FinCode = finCode, SystemType = systemType });

            if (existingAuto.HasValue && existingAuto.Value > 0)
            {
                // Only the amounts and quantity are overwritten; the matching key columns stay as
                // they were stored.
                await conn.ExecuteAsync(@"
                    UPDATE audittransdetail
                    SET DEBITAMOUNT = @DebitAmount,
                        CREDITAMOUNT = @CreditAmount,
                        QTY = @Qty
                    WHERE AUTONO = @AutoNo;",
                    new
                    {
                        AutoNo = existingAuto.Value,
                        DebitAmount = debitAmount,
                        CreditAmount = creditAmount,
                        Qty = qty
                    });
            }
            else
            {
                // AUTONO is not supplied, so the new row's key comes from the table itself.
                await conn.ExecuteAsync(@"
                    INSERT INTO audittransdetail (TRANTYPE, TRANNO, FINCODE, DEBITAMOUNT, CREDITAMOUNT, QTY, SYSTEMTYPE)
                    VALUES (@TranType, @TranNo, @FinCode, @DebitAmount, @CreditAmount, @Qty, @SystemType);",
                    new
                    {
                        TranType = tranType,
                        TranNo = tranNo,
                        FinCode = finCode,
                        DebitAmount = debitAmount,
                        CreditAmount = creditAmount,
                        Qty = qty,
                        SystemType = systemType
                    });
            }
        }
        catch
        {
            // Failures are passed on so the caller does not treat the audit line as recorded.
            throw;
        }
    }

    /// <summary>
    /// Finds the GL code for a value type and fleet type, first through the vehicle's cost group
    /// and then from the company-wide table. It returns a trimmed code, or an empty string when
    /// neither lookup finds one or a query fails.
    /// </summary>
    private static async Task<string> ResolveWashbayGlCodeAsync(
        System.Data.IDbConnection conn,
        int valueType,
        int fleetType,
        int costGroup,
        string regNo)
    {
        // Starts empty so that a skipped cost-group lookup, a null result or an exception all end
        // in the company fallback or in "".
        string glCode = "";
        try
        {
            // The costGroup argument only decides whether this lookup runs; the query joins on the
            // cost group stored on the truck row. For example, regNo "ABC" with costGroup 0 goes
            // straight to the company lookup.
            if (!string.IsNullOrWhiteSpace(regNo) && costGroup > 0)
            {
                var byCostGroupRaw = await conn.ExecuteScalarAsync<string?>(@"
                    SELECT cgd.glcode
                    FROM truckinfo ti
                    LEFT OUTER JOIN costgroupsdetail cgd ON cgd.costgroupmo = ti.costgroup
                    WHERE ti.registrationo = @RegNo
                      AND cgd.fleettype = @FleetType
                      AND cgd.systemtype = 7
                      AND cgd.valuetype = @ValueType
                    LIMIT 1;",
                    new { RegNo = regNo.Trim(), FleetType = fleetType, ValueType = valueType });
                glCode = byCostGroupRaw ?? "";
            }

            // A whitespace-only code from the cost-group table counts as missing and is replaced
            // by the company value.
            if (string.IsNullOrWhiteSpace(glCode))
            {
                var byCompanyRaw = await conn.ExecuteScalarAsync<string?>(@"
                    SELECT cgd.glcode
                    FROM companygldetail cgd
                    WHERE cgd.fleettype = @FleetType
                      AND cgd.systemtype = 7
                      AND cgd.valuetype = @ValueType
                    LIMIT 1;",
                    new { FleetType = fleetType, ValueType = valueType });
                glCode = byCompanyRaw ?? "";
            }
        }
        catch
        {
            // Defensive helper: never break washbay flows due to GL code resolution.
        }

        return (glCode ?? "").Trim();
    }

    /// <summary>
    /// Creates the sync log, yard visit and shop sales tables when they are missing. When a
    /// connection is passed in, it is used and left open for the caller. Otherwise a new one is
    /// created and disposed here.
    /// </summary>
    public async Task EnsureSyncAndYardShopTablesAsync(System.Data.IDbConnection? existingConn = null)
    {
        var ownsConn = existingConn == null;
        var conn = existingConn ?? CreateConnection();
        try
        {
            // Connections with no database name share the "default" cache entry.
            var dbKey = string.IsNullOrWhiteSpace(conn.Database) ? "default" : conn.Database;
            // Runs before the cache check, so the washbay schema step runs on every call, even
            // after the tables are cached for this database.
            await EnsureWashbayAuthorizedSchemaAsync(conn);
            // Once a database is cached, later calls return after the washbay schema step without
            // sending the CREATE statements.
            if (_ensuredSyncDatabases.ContainsKey(dbKey))
            {
                return;
            }

            await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS jalrodex_sync_log (
                    transaction_guid VARCHAR(64) NOT NULL PRIMARY KEY,
                    depotcode INT NOT NULL DEFAULT 12,
                    module VARCHAR(30) NOT NULL DEFAULT '',
                    operation_type VARCHAR(40) NOT NULL DEFAULT '',
                    temp_order_no INT NULL,
                    live_order_no INT NULL,
                    temp_invoice_no VARCHAR(50) NULL,
                    live_invoice_no VARCHAR(50) NULL,
                    live_receipt_no VARCHAR(50) NULL,
                    matched_cloud_approval CHAR(1) NOT NULL DEFAULT 'N',
                    terminal_id VARCHAR(100) NULL,
                    synced_at DATETIME NOT NULL,
                    INDEX idx_temp_order (depotcode, temp_order_no),
                    INDEX idx_synced_at (synced_at)
                );");

            await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS truckstop_yard_visits (
                    visit_id INT AUTO_INCREMENT PRIMARY KEY,
                    depotcode INT NOT NULL DEFAULT 12,
                    vehicle_reg VARCHAR(30) NOT NULL DEFAULT '',
                    driver_name VARCHAR(100) NOT NULL DEFAULT '',
                    transporter_name VARCHAR(100) NOT NULL DEFAULT '',
                    purpose VARCHAR(30) NOT NULL DEFAULT 'DieselFuel',
                    arrival_time DATETIME NOT NULL,
                    departure_time DATETIME NULL,
                    billable_hours DECIMAL(10,2) NOT NULL DEFAULT 0.00,
                    applied_rate_tier VARCHAR(50) NOT NULL DEFAULT '',
                    facility_fee DECIMAL(15,2) NOT NULL DEFAULT 0.00,
                    payment_method VARCHAR(20) NOT NULL DEFAULT 'CASH',
                    is_cleared CHAR(1) NOT NULL DEFAULT 'N',
                    cleared_time DATETIME NULL,
                    exit_valid_until DATETIME NULL,
                    receipt_number VARCHAR(50) NOT NULL DEFAULT '',
                    offline_ref VARCHAR(50) NOT NULL DEFAULT '',
                    breakdown_target_reg VARCHAR(30) NOT NULL DEFAULT '',
                    breakdown_nature VARCHAR(255) NOT NULL DEFAULT '',
                    security_token VARCHAR(64) NOT NULL DEFAULT ''
                );");

            await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS shop_sales_cloud (
                    sale_id INT AUTO_INCREMENT PRIMARY KEY,
                    depotcode INT NOT NULL DEFAULT 12,
                    invoice_number VARCHAR(50) NOT NULL DEFAULT '',
                    offline_ref VARCHAR(50) NOT NULL DEFAULT '',
                    sale_date DATETIME NOT NULL,
                    payment_mode VARCHAR(20) NOT NULL DEFAULT 'CASH',
                    debtor_code VARCHAR(30) NULL,
                    debtor_name VARCHAR(100) NULL,
                    vehicle_reg VARCHAR(30) NULL,
                    purchase_order VARCHAR(50) NULL,
                    subtotal_excl DECIMAL(15,2) NOT NULL DEFAULT 0.00,
                    vat_amount DECIMAL(15,2) NOT NULL DEFAULT 0.00,
                    total_incl DECIMAL(15,2) NOT NULL DEFAULT 0.00,
                    cash_tendered DECIMAL(15,2) NOT NULL DEFAULT 0.00,
                    items_json TEXT NULL
                );");
            // Reached only when all three statements succeed. A failure leaves the key unset, so
            // the next call tries again.
            _ensuredSyncDatabases[dbKey] = true;
        }
        catch
        {
            // Defensive: don't break dashboard load if table creation is delayed/permission-limited.
        }
        finally
        {
            // Only a connection created here is disposed.
            if (ownsConn) conn.Dispose();
        }
    }

    /// <summary>
    /// Builds the full depot snapshot. The overrides replace the configured depot and the resolved
    /// fuel depot. Lookups outside a try block pass their exceptions to the caller, while the
    /// wrapped ones leave their snapshot fields at their defaults.
    /// </summary>
    public async Task<DepotSnapshotDto> BuildDepotSnapshotAsync(int? depotCodeOverride = null, int? fuelDepotOverride = null)
    {
        using var conn = CreateConnection();
        await EnsureSyncAndYardShopTablesAsync(conn);
        // The overrides are checked separately, so one can be given without the other.
        var depotCode = depotCodeOverride ?? _settings.DepotCode;
        var fuelDepot = fuelDepotOverride ?? await ResolveFuelDepotCodeAsync();
        var snapshot = new DepotSnapshotDto
        {
            SnapshotAtUtc = System.DateTime.UtcNow,
            ServerSastTime = SecurityEngine.GetSastNow().ToString("yyyy-MM-dd HH:mm:ss"),
            DepotCode = depotCode,
            FuelDepotCode = fuelDepot
        };

        snapshot.Company = await GetCompanyInfoAsync();
        snapshot.Depot = await GetDepotSettingsAsync(depotCode);
        snapshot.Depots = await GetAllDepotsAsync();
        snapshot.FuelDepots = await GetAllFuelDepotsAsync();
        // Only InvalidOperationException is ignored here; any other error from the price lookup
        // ends the snapshot.
        try { snapshot.ActiveDepotFuelPrice = await GetActiveDepotDieselPriceAsync(fuelDepot); } catch (InvalidOperationException) { }
        var fuelDebtors = await GetFuelDebtorsAsync(true);
        var washbayDebtors = await GetWashbayDebtorsAsync(true);
        // Case-insensitive keys merge debtors whose sub codes differ only in case.
        var unifiedDebtors = new Dictionary<string, WashbayDebtorLookup>(StringComparer.OrdinalIgnoreCase);
        // Fuel debtors come first, so on a duplicate the fuel entry is kept. For example, fuel
        // "ab12" and washbay "AB12" leave only the fuel record.
        foreach (var d in fuelDebtors.Concat(washbayDebtors))
        {
            // Debtors without a sub code are dropped because they cannot be keyed.
            if (string.IsNullOrWhiteSpace(d.SubCode)) continue;
            if (!unifiedDebtors.ContainsKey(d.SubCode)) unifiedDebtors[d.SubCode] = d;
        }

        snapshot.Debtors = unifiedDebtors.Values
            .OrderBy(d => d.SubName)
            .ToList();

        try
        {
            var vehiclesSql = @"
                SELECT 
                    TRIM(registrationo) AS RegistrationNo,
                    TRIM(COALESCE(fleetno, '')) AS FleetNo,
                    TRIM(COALESCE(crnumber, '')) AS SubCode
                FROM truckinfo
                WHERE TRIM(COALESCE(registrationo, '')) != ''
                ORDER BY registrationo ASC
                LIMIT 5000;";
            // Runs on the snapshot connection. Rows with blank registrations are excluded in SQL,
            // and at most 5000 are returned.
            var vehicles = await conn.QueryAsync<WashbayVehicleLookup>(vehiclesSql);
            snapshot.Vehicles = vehicles.ToList();
        }
        catch
        {
            // Do not fail snapshot because optional lookups are missing on a depot schema.
        }

        try
        {
            var driverSdk = @"
                SELECT 
                    TRIM(COALESCE(crnumber, '')) AS SubCode,
                    TRIM(COALESCE(driverno, '')) AS DriverNo,
                    TRIM(COALESCE(firstnames, '')) AS FirstNames
                FROM drivers
                WHERE COALESCE(DRIVERSUSPENDED, 'N') = 'N'
                  AND TRIM(COALESCE(firstnames, '')) <> ''
                ORDER BY firstnames ASC
                LIMIT 3000;";
            // Returns only drivers with no suspension flag or 'N', and a non-blank first name,
            // capped at 3000.
            var drivers = await conn.QueryAsync<FuelDriverSnapshotItem>(driverSdk);
            snapshot.Drivers = drivers.ToList();
        }
        catch
        {
            // Optional — displays empty driver list.
        }

        snapshot.Attendants = (await GetAttendantsAsync()).ToList();
        try
        {
            snapshot.WorkEmailUsers = await GetWorkEmailSnapshotItemsAsync();
        }
        catch
        {
            /* Optional schema table */
        }
        snapshot.WashTariffs = await GetActiveWashTypesForDepotAsync(depotCode);
        // Empty search terms are passed to fetch pending orders without a filter.
        snapshot.PendingFuelOrders = (await FindOrdersAsync(string.Empty, string.Empty)).ToList();
        snapshot.ActiveFuelQueue = await GetActiveFuelOrdersInProgressAsync();
        snapshot.PendingWashOrders = await SearchPendingWashbayOrdersAsync(string.Empty, string.Empty);
        snapshot.ActiveWashQueue = await GetActiveWashQueueAsync();
        // Returns up to 40 completed slips, going by the argument passed.
        snapshot.CompletedWashSlips = await GetCompletedWashbaySlipsAsync(string.Empty, 40);
        snapshot.UncashedPayments = await GetWashbayDepotPaymentsAsync(depotCode, true);
        snapshot.CurrentShift = await GetCurrentShiftAsync(depotCode);
        try
        {
            snapshot.ShiftReconciliation = await GetShiftReconciliationAsync();
        }
        catch
        {
            /* Optional */
        }

        try
        {
            // Today's date is taken from SAST time, so the support record follows that calendar
            // day, not the UTC day used for SnapshotAtUtc.
            var sastNow = SecurityEngine.GetSastNow();
            var todayDate = sastNow.Date;
            dynamic? suppRow = null;
            try
            {
                // Looks up today's support record in the database named here first; a failure
                // leaves suppRow null and moves on to the central connection.
                using var stdbConn = (MySqlConnection)_settings.CreateConnectionForDatabase("stdbserver");
                await stdbConn.OpenAsync();
                suppRow = await QueryTodaySupportRecordAsync(stdbConn, todayDate, sastNow);
            }
            catch
            {
            }

            // The central connection is tried only when the first lookup failed or found no row.
            if (suppRow == null)
            {
                try
                {
                    using var stdbConn = (MySqlConnection)_settings.CreateCentralStdbConnection();
                    await stdbConn.OpenAsync();
                    suppRow = await QueryTodaySupportRecordAsync(stdbConn, todayDate, sastNow);
                }
                catch
                {
                }
            }

            if (suppRow != null)
            {
                // The date string in yyyy-MM-dd form is both stored on the snapshot and used as
                // the salt input when the hash is computed.
                var km = todayDate.ToString("yyyy-MM-dd");
                var pwhash = (string?)suppRow.PasswordHash;
                var dailyPw = (string?)suppRow.DailyPassword;
                snapshot.TodaySupportDate = km;
                // A stored hash is used as it is. When it is blank, the hash is computed from the
                // daily password and the date string.
                snapshot.TodaySupportHash = !string.IsNullOrWhiteSpace(pwhash)
                    ? pwhash
                    : SecurityEngine.ComputeSaltedSupportSha256(dailyPw, km);
                // The plain value is cleared, so the snapshot carries only the date and the hash.
                snapshot.TodaySupportPlain = null;
            }
        }
        catch
        {
        }

        return snapshot;
    }
}
