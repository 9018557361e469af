/*
 * Keeps a local SQLite copy of the data a terminal needs while it works offline, with an
 * offline-safe way to number new records. Most single values (company, depots, attendants,
 * tariffs, sequence counters) are stored as JSON rows in local_kv_store by one pair of helpers,
 * while lists such as debtors, vehicles, orders and shifts get their own cache tables.
 * ApplyCloudSnapshotAsync loads a cloud snapshot into all of these in one transaction. Rows tied
 * to unsynced entries in sync_outbox_queue are left alone so that offline changes are not
 * overwritten. After the commit it seeds demo shop products and yard visits into empty tables, and
 * the getters fall back to built-in defaults when the cache has nothing usable.
 */
using System.Data.Common;
using Dapper;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data;

public partial class LocalSqliteRepository
{
    /// <summary>
    /// Opens a fresh connection for each public call; every public method disposes its own
    /// connection before returning.
    /// </summary>
    private readonly LocalSqliteDatabase _sqliteDb;
    /// <summary>
    /// Its DepotPolicies object is applied to every depot read or stored, and is returned as the
    /// depot itself when nothing is cached.
    /// </summary>
    private readonly CloudDbSettings _cloudSettings;

    /// <summary>
    /// Both dependencies are stored as given; neither is checked for null here.
    /// </summary>
    public LocalSqliteRepository(LocalSqliteDatabase sqliteDb, CloudDbSettings cloudSettings)
    {
        _sqliteDb = sqliteDb;
        _cloudSettings = cloudSettings;
    }

    // ==========================================
    // Key-Value Helpers
    // ==========================================
    
    private async Task SetKvAsync<T>(DbConnection conn, string key, T value)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(value, _jsonOpts);
        await conn.ExecuteAsync(@"
            INSERT INTO local_kv_store (key, value_json, updated_at)
            VALUES (@Key, @Val, @Now)
            ON CONFLICT(key) DO UPDATE SET value_json = excluded.value_json, updated_at = excluded.updated_at;",
            new { Key = key, Val = json, Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
    }

    /// <summary>
    /// Returns default in three cases: no row, a blank value, or JSON that fails to deserialize
    /// (the exception is swallowed). For a value type such as int, default is 0, not null. Counter
    /// callers rely on this: a missing counter reads as 0.
    /// </summary>
    private async Task<T?> GetKvAsync<T>(DbConnection conn, string key)
    {
        var raw = await conn.ExecuteScalarAsync<string>("SELECT value_json FROM local_kv_store WHERE key = @Key LIMIT 1;", new { Key = key });
        if (string.IsNullOrWhiteSpace(raw)) return default;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(raw, _jsonOpts);
        }
        catch { return default; }
    }

    /// <summary>
    /// Thin public wrapper over SetKvAsync, using its own short-lived connection.
    /// </summary>
    public async Task SetMetadataStringAsync(string key, string value)
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        await SetKvAsync(conn, key, value);
    }

    /// <summary>
    /// Returns null when the key is missing, blank or not a JSON string.
    /// </summary>
    public async Task<string?> GetMetadataStringAsync(string key)
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        var val = await GetKvAsync<string>(conn, key);
        return val;
    }

    /// <summary>
    /// Hands out negative order numbers so offline orders cannot clash with positive cloud order
    /// numbers. Example: with no stored value, GetKvAsync gives 0, which is at least -1000, so
    /// current becomes -1000 and -1001 is stored and returned. The next call reads -1001 and
    /// returns -1002.
    /// </summary>
    private async Task<int> GetNextNegativeTempOrderNoAsync(DbConnection conn)
    {
        var current = await GetKvAsync<int>(conn, "seq_negative_order_no");
        // Any stored value of -1000 or above, including the 0 from a missing key, restarts the
        // sequence just below -1000.
        if (current >= -1000) current = -1000; // Start below -1000
        var next = current - 1;
        // The new value is written before it is returned, so the next caller continues from it.
        await SetKvAsync(conn, "seq_negative_order_no", next);
        return next;
    }

    /// <summary>
    /// The counter key includes the prefix, the depot and the local date, so each prefix, depot and
    /// day has its own sequence that starts again at 1. For example, prefix INV at depot 3 has no
    /// counter on a new day, reads 0 and returns OFF-INV-D3-{yyyyMMdd}-0001.
    /// </summary>
    private async Task<string> AllocateTempDocumentNoAsync(DbConnection conn, string docPrefix, int depotCode)
    {
        var datePart = DateTime.Now.ToString("yyyyMMdd");
        var seqKey = $"seq_doc_{docPrefix}_{depotCode}_{datePart}";
        var currentSeq = await GetKvAsync<int>(conn, seqKey);
        var nextSeq = currentSeq + 1;
        await SetKvAsync(conn, seqKey, nextSeq);
        // D4 pads to four digits. From 10000 on the number simply gets longer instead of wrapping.
        return $"OFF-{docPrefix}-D{depotCode}-{datePart}-{nextSeq:D4}"; // e.g. OFF-INV-D3-20260516-0001
    }

    /// <summary>
    /// Applies a whole cloud snapshot inside one transaction on one connection. If any step throws
    /// before the commit, the finally block disposes the uncommitted transaction, which rolls it
    /// back, and the exception reaches the caller. Several lists replace the cache only when they
    /// are non-empty, so an empty list in the snapshot keeps the previous cached data.
    /// </summary>
    public async Task ApplyCloudSnapshotAsync(DepotSnapshotDto snapshot)
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        // Opened after the connection and disposed in finally. The commit inside try is the only
        // way its writes are kept.
        var tx = await conn.BeginTransactionAsync();
        try
        {
            // One timestamp shared by every row written in this call, so all rows from a snapshot
            // carry the same updated_at.
            var nowStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // 1. Replace KV structures entirely (Company, Depot, Depots, Attendants, WashTariffs)
            await SetKvAsync(conn, "companyinfo", snapshot.Company);
            
            // Enforce depot policies
            if (snapshot.Depot != null)
            {
                // Called before the depot is stored. GetDepotSettingsAsync calls it again on every
                // read.
                CloudRepository.ApplyPolicies(snapshot.Depot, _cloudSettings.DepotPolicies);
            }
            
            await SetKvAsync(conn, "depot", snapshot.Depot);
            await SetKvAsync(conn, "depots", snapshot.Depots);
            await SetKvAsync(conn, "fuel_depots", snapshot.FuelDepots);
            await SetKvAsync(conn, "active_fuel_price", snapshot.ActiveDepotFuelPrice);
            await SetKvAsync(conn, "attendants", snapshot.Attendants);
            // Work-email users are written only when the list has entries. A null or empty list
            // leaves the previously cached users in place.
            if (snapshot.WorkEmailUsers != null && snapshot.WorkEmailUsers.Count > 0)
            {
                await SetKvAsync(conn, "workemail_users", snapshot.WorkEmailUsers);
            }
            await SetKvAsync(conn, "wash_tariffs", snapshot.WashTariffs);
            await SetKvAsync(conn, "last_snapshot_at", nowStr);
            
            // The support date and hash are stored together, and only when a date is present. A
            // missing hash is stored as an empty string.
            if (!string.IsNullOrWhiteSpace(snapshot.TodaySupportDate))
            {
                await SetKvAsync(conn, "support_auth", new { Date = snapshot.TodaySupportDate, Hash = snapshot.TodaySupportHash ?? "" });
            }

            // 2. Upsert Debtors cache
            foreach (var d in snapshot.Debtors)
            {
                // Each debtor is keyed by its trimmed subcode. New rows start with
                // offline_pending_amount 0. On conflict only the name and JSON change, so an
                // existing pending amount survives the upsert. Debtors missing from the snapshot
                // are not deleted.
                var json = System.Text.Json.JsonSerializer.Serialize(d, _jsonOpts);
                await conn.ExecuteAsync(@"
                INSERT INTO cache_debtors (subcode, subname, json_data, offline_pending_amount)
                VALUES (@SubCode, @SubName, @Json, 0)
                ON CONFLICT(subcode) DO UPDATE SET
                    subname = excluded.subname,
                    json_data = excluded.json_data;",
                    new { SubCode = d.SubCode.Trim(), SubName = d.SubName.Trim(), Json = json }, tx);
            }

            // Only reset offline_pending_amount if there are NO unsynced offline transactions!
            // This preserves offline state if the device is still disconnected from the primary cloud.
            var hasPendingOutbox = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM sync_outbox_queue WHERE status IN ('PENDING', 'FAILED');", transaction: tx);
            // Queue entries with status PENDING or FAILED count as unsynced. With none left, all
            // offline pending amounts return to 0, because the cloud figures in the snapshot
            // already include them.
            if (hasPendingOutbox == 0)
            {
                await conn.ExecuteAsync("UPDATE cache_debtors SET offline_pending_amount = 0;", transaction: tx);
            }

            // 3. Upsert Vehicles & Drivers cache
            if (snapshot.Vehicles.Count > 0)
            {
                // The cache is cleared only when the snapshot actually has vehicles, so an empty
                // list never wipes it.
                await conn.ExecuteAsync("DELETE FROM cache_vehicles;", transaction: tx);
                // Registrations are trimmed and upper-cased, so later lookups compare against one
                // form.
                foreach (var v in snapshot.Vehicles)
                {
                    await conn.ExecuteAsync(@"
                    INSERT OR REPLACE INTO cache_vehicles (regno, fleetno, subcode)
                    VALUES (@Reg, @Fleet, @Sub);",
                        new { Reg = v.RegistrationNo.Trim().ToUpperInvariant(), Fleet = v.FleetNo.Trim(), Sub = v.SubCode.Trim() }, tx);
                }
            }

            // Same replace-only-when-non-empty rule as vehicles.
            if (snapshot.Drivers.Count > 0)
            {
                await conn.ExecuteAsync("DELETE FROM cache_drivers;", transaction: tx);
                // Subcode, driver number and first names are trimmed before insert.
                foreach (var dr in snapshot.Drivers)
                {
                    await conn.ExecuteAsync(@"
                    INSERT OR REPLACE INTO cache_drivers (subcode, driverno, firstnames)
                    VALUES (@Sub, @DrvNo, @Names);",
                        new { Sub = dr.SubCode.Trim(), DrvNo = dr.DriverNo.Trim(), Names = dr.FirstNames.Trim() }, tx);
                }
            }

            // 4. Upsert Active Fuel Queue, Pending Fuel, Wash Queue, Pending Wash
            var pendingOutboxOrderNos = (await conn.QueryAsync<int>("SELECT DISTINCT temp_order_no FROM sync_outbox_queue WHERE status IN ('PENDING', 'FAILED') AND temp_order_no IS NOT NULL;", transaction: tx)).ToHashSet();

            // Pending and active fuel orders go through one loop. An order number found in both
            // lists is upserted twice, and the active-queue copy is written last.
            foreach (var f in snapshot.PendingFuelOrders.Concat(snapshot.ActiveFuelQueue))
            {
                // An order with an unsynced outbox entry keeps its local row untouched until that
                // entry syncs.
                if (pendingOutboxOrderNos.Contains(f.OrderNo)) continue; // Preserve existing pending offline state in outbox!
                var json = System.Text.Json.JsonSerializer.Serialize(f, _jsonOpts);
                // is_offline_created is 0 only for new rows. The conflict update leaves it
                // unchanged, so an existing row's flag survives. Null status fields default to N.
                await conn.ExecuteAsync(@"
                INSERT INTO local_fuel_orders (
                    order_no, horse_reg, subcode, busy_dispense, invoiced, cancel_order,
                    is_offline_created, json_data, updated_at
                ) VALUES (
                    @OrderNo, @HorseReg, @SubCode, @Busy, @Invoiced, @Cancel,
                    0, @Json, @Now
                ) ON CONFLICT(order_no) DO UPDATE SET
                    horse_reg = excluded.horse_reg,
                    subcode = excluded.subcode,
                    busy_dispense = excluded.busy_dispense,
                    invoiced = excluded.invoiced,
                    cancel_order = excluded.cancel_order,
                    json_data = excluded.json_data,
                    updated_at = excluded.updated_at;",
                    new
                    {
                        f.OrderNo,
                        HorseReg = f.HorseRegNo ?? "",
                        SubCode = f.SubCode ?? "",
                        Busy = f.BusyDispense ?? "N",
                        Invoiced = f.Invoiced ?? "N",
                        Cancel = f.CancelOrder ?? "N",
                        Json = json,
                        Now = nowStr
                    }, tx);
            }

            // Same outbox rule as the fuel orders.
            foreach (var w in snapshot.PendingWashOrders)
            {
                if (pendingOutboxOrderNos.Contains(w.OrderNo)) continue; // Preserve existing pending offline state in outbox!
                var json = System.Text.Json.JsonSerializer.Serialize(w, _jsonOpts);
                // New wash orders start with invoiced and cancelled set to N. On conflict those
                // two columns keep their local values, and only the registration, subcode, busy
                // flag and JSON are updated.
                await conn.ExecuteAsync(@"
                INSERT INTO local_wash_orders (
                    order_no, horse_reg, subcode, busy_wash, cinvoiced, cancel_order,
                    is_offline_created, json_data, updated_at
                ) VALUES (
                    @OrderNo, @HorseReg, @SubCode, @Busy, 'N', 'N',
                    0, @Json, @Now
                ) ON CONFLICT(order_no) DO UPDATE SET
                    horse_reg = excluded.horse_reg,
                    subcode = excluded.subcode,
                    busy_wash = excluded.busy_wash,
                    json_data = excluded.json_data,
                    updated_at = excluded.updated_at;",
                    new
                    {
                        w.OrderNo,
                        HorseReg = w.HorseRegNo ?? "",
                        SubCode = w.SubCode ?? "",
                        Busy = w.BusyWash ?? "N",
                        Json = json,
                        Now = nowStr
                    }, tx);
            }

            // Cloud queue rows (positive job ids) are cleared only when nothing is waiting in the
            // outbox. Rows with zero or negative job ids are never removed here.
            if (hasPendingOutbox == 0)
            {
                await conn.ExecuteAsync("DELETE FROM local_wash_queue WHERE job_id > 0;", transaction: tx);
            }
            // Jobs are written even when the queue was not cleared. INSERT OR REPLACE then
            // overwrites any row with the same key.
            foreach (var j in snapshot.ActiveWashQueue)
            {
                // Same outbox rule as the orders.
                if (pendingOutboxOrderNos.Contains(j.OrderNo)) continue; // Preserve existing pending offline state in outbox!
                var json = System.Text.Json.JsonSerializer.Serialize(j, _jsonOpts);
                // A null status becomes AUTHORIZED, and every job written here is marked not
                // completed.
                await conn.ExecuteAsync(@"
                INSERT OR REPLACE INTO local_wash_queue (
                    job_id, order_no, status, completed, json_data, updated_at
                ) VALUES (
                    @JobId, @OrderNo, @Status, 'N', @Json, @Now
                );",
                    new { j.JobId, j.OrderNo, Status = j.Status ?? "AUTHORIZED", Json = json, Now = nowStr }, tx);
            }

            // 5. Upsert Completed Wash Slips
            foreach (var c in snapshot.CompletedWashSlips)
            {
                // Slips are upserted by order number. On conflict only invoice_no and summary_json
                // change; the registration, name and completion time keep the values from the
                // first insert.
                var json = System.Text.Json.JsonSerializer.Serialize(c, _jsonOpts);
                await conn.ExecuteAsync(@"
                INSERT INTO local_completed_wash_slips (
                    order_no, invoice_no, horse_reg, subname, completed_at, summary_json
                ) VALUES (
                    @OrderNo, @InvoiceNo, @HorseReg, @SubName, @CompletedAt, @Json
                ) ON CONFLICT(order_no) DO UPDATE SET
                    invoice_no = excluded.invoice_no,
                    summary_json = excluded.summary_json;",
                    new
                    {
                        c.OrderNo,
                        InvoiceNo = c.InvoiceNo ?? "",
                        HorseReg = c.HorseRegNo ?? "",
                        SubName = c.SubName ?? "",
                        CompletedAt = c.CompletedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                        Json = json
                    }, tx);
            }

            // 6. Sync active shift info
            if (snapshot.CurrentShift != null)
            {
                // The reconciliation is optional and is stored as NULL when absent.
                var shiftJson = System.Text.Json.JsonSerializer.Serialize(snapshot.CurrentShift, _jsonOpts);
                var reconJson = snapshot.ShiftReconciliation != null ? System.Text.Json.JsonSerializer.Serialize(snapshot.ShiftReconciliation, _jsonOpts) : null;
                // INSERT OR REPLACE keeps one row per shift, carrying the latest status and JSON.
                // A null status defaults to OPEN.
                await conn.ExecuteAsync(@"
                INSERT OR REPLACE INTO local_shifts (shift_number, status, opened_at, shift_json, recon_json)
                VALUES (@ShiftNo, @Status, @OpenedAt, @ShiftJson, @ReconJson);",
                    new
                    {
                        ShiftNo = snapshot.CurrentShift.ShiftNumber,
                        Status = snapshot.CurrentShift.Status ?? "OPEN",
                        OpenedAt = snapshot.CurrentShift.OpenDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        ShiftJson = shiftJson,
                        ReconJson = reconJson
                    }, tx);
            }

            // Everything before this point is kept or discarded as one unit.
            await tx.CommitAsync();

            // 7. Ensure seed shop products & yard visits (only if empty)
            await EnsureSeedShopAndYardAsync();
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Seeds demo data into each of two tables independently, and only when that table has no rows.
    /// Existing data is never changed. It uses its own connection and no transaction; when called
    /// from ApplyCloudSnapshotAsync it runs after the commit, so a failure here does not undo the
    /// snapshot.
    /// </summary>
    public async Task EnsureSeedShopAndYardAsync()
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();

        // A single existing product is enough to skip product seeding.
        var prodCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM local_shop_products;");
        if (prodCount == 0)
        {
            var seedProducts = new List<ShopProduct>
            {
                new ShopProduct { StockCode = "OIL-15W40-5L", Description = "Engine Oil 15W40 (5 Litre)", Department = "Oils", Barcode = "6001234567801", UnitPriceExcl = 285.00m, StockOnHand = 42, UnitOfMeasure = "Can" },
                new ShopProduct { StockCode = "OIL-15W40-20L", Description = "Engine Oil 15W40 (20 Litre Drum)", Department = "Oils", Barcode = "6001234567818", UnitPriceExcl = 1050.00m, StockOnHand = 18, UnitOfMeasure = "Drum" },
                new ShopProduct { StockCode = "ADBLUE-10L", Description = "AdBlue / DEF Fluid (10 Litre)", Department = "Oils", Barcode = "6001234567825", UnitPriceExcl = 195.00m, StockOnHand = 60, UnitOfMeasure = "Can" },
                new ShopProduct { StockCode = "TRANS-OIL-5L", Description = "Gear & Transmission Oil 80W90 (5L)", Department = "Oils", Barcode = "6001234567832", UnitPriceExcl = 340.00m, StockOnHand = 25, UnitOfMeasure = "Can" },
                new ShopProduct { StockCode = "BRAKE-FLUID-500", Description = "Heavy Duty Brake Fluid DOT4 (500ml)", Department = "Oils", Barcode = "6001234567849", UnitPriceExcl = 65.00m, StockOnHand = 80, UnitOfMeasure = "Bottle" },
                new ShopProduct { StockCode = "COOLANT-5L", Description = "Heavy Duty Long-Life Coolant (5L)", Department = "Oils", Barcode = "6001234567856", UnitPriceExcl = 180.00m, StockOnHand = 34, UnitOfMeasure = "Can" },
                new ShopProduct { StockCode = "STRAP-RATCHET-9M", Description = "Cargo Ratchet Strap 50mm x 9m (5T)", Department = "Spares", Barcode = "6001234567863", UnitPriceExcl = 210.00m, StockOnHand = 55, UnitOfMeasure = "Each" },
                new ShopProduct { StockCode = "CORNER-PROT-HD", Description = "Heavy Duty Plastic Corner Protector", Department = "Spares", Barcode = "6001234567870", UnitPriceExcl = 45.00m, StockOnHand = 140, UnitOfMeasure = "Each" },
                new ShopProduct { StockCode = "AIRLINE-SUZIE-RED", Description = "Emergency Suzie Coil Air Line (Red)", Department = "Spares", Barcode = "6001234567887", UnitPriceExcl = 380.00m, StockOnHand = 15, UnitOfMeasure = "Each" },
                new ShopProduct { StockCode = "AIRLINE-SUZIE-YEL", Description = "Service Suzie Coil Air Line (Yellow)", Department = "Spares", Barcode = "6001234567894", UnitPriceExcl = 380.00m, StockOnHand = 15, UnitOfMeasure = "Each" },
                new ShopProduct { StockCode = "GREASE-EP2-400G", Description = "Lithium Complex Grease Cartridge (400g)", Department = "Spares", Barcode = "6001234567900", UnitPriceExcl = 75.00m, StockOnHand = 95, UnitOfMeasure = "Tube" },
                new ShopProduct { StockCode = "FUSE-BOX-KIT-24V", Description = "Commercial Truck Fuse Kit (30 Pcs)", Department = "Spares", Barcode = "6001234567917", UnitPriceExcl = 125.00m, StockOnHand = 30, UnitOfMeasure = "Kit" },
                new ShopProduct { StockCode = "WIPER-BLADE-650", Description = "Heavy Duty Wiper Blade 26\" (650mm)", Department = "Spares", Barcode = "6001234567924", UnitPriceExcl = 160.00m, StockOnHand = 22, UnitOfMeasure = "Pair" },
                new ShopProduct { StockCode = "PIE-PEPPER-STEAK", Description = "Gourmet Pepper Steak Pie", Department = "Canteen", Barcode = "6001234567931", UnitPriceExcl = 30.43m, StockOnHand = 45, UnitOfMeasure = "Each" },
                new ShopProduct { StockCode = "DRINK-MONSTER-500", Description = "Monster Energy Drink (500ml)", Department = "Canteen", Barcode = "6001234567948", UnitPriceExcl = 21.74m, StockOnHand = 120, UnitOfMeasure = "Can" },
                new ShopProduct { StockCode = "COFFEE-HOT-ROAST", Description = "Filter Roast Coffee (Large 350ml)", Department = "Canteen", Barcode = "6001234567955", UnitPriceExcl = 17.39m, StockOnHand = 250, UnitOfMeasure = "Cup" },
                new ShopProduct { StockCode = "WATER-STILL-1500", Description = "Natural Mineral Water Still (1.5L)", Department = "Canteen", Barcode = "6001234567962", UnitPriceExcl = 13.04m, StockOnHand = 85, UnitOfMeasure = "Bottle" },
                new ShopProduct { StockCode = "CHIPS-LAYS-120G", Description = "Lays Potato Chips (120g)", Department = "Canteen", Barcode = "6001234567979", UnitPriceExcl = 19.13m, StockOnHand = 65, UnitOfMeasure = "Packet" },
                new ShopProduct { StockCode = "SHOWER-TOWEL-KIT", Description = "Driver Hygiene Kit (Soap & Towel)", Department = "Canteen", Barcode = "6001234567986", UnitPriceExcl = 34.78m, StockOnHand = 40, UnitOfMeasure = "Pack" }
            };

            // INSERT OR IGNORE skips any row that would conflict, so a failed insert does not stop
            // the others. Stock is cast to double for the column; the full product, including
            // price and unit, lives only in json_data.
            foreach (var p in seedProducts)
            {
                await conn.ExecuteAsync(@"
                    INSERT OR IGNORE INTO local_shop_products (stock_code, department, barcode, description, stock_on_hand, json_data)
                    VALUES (@Code, @Dept, @Barcode, @Desc, @Stock, @Json);",
                    new { Code = p.StockCode, Dept = p.Department, Barcode = p.Barcode, Desc = p.Description, Stock = (double)p.StockOnHand, Json = System.Text.Json.JsonSerializer.Serialize(p, _jsonOpts) });
            }
        }

        // Checked separately from products, so either table can be seeded alone.
        var visitCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM local_yard_visits;");
        if (visitCount == 0)
        {
            // Arrival times are relative to now: about 1.2, 3.5 and 6 hours ago. The list always
            // looks like a recent yard.
            var seedVisits = new List<YardVisit>
            {
                new YardVisit { VisitId = 101, VehicleReg = "CA 482-910", DriverName = "A. Driver", TransporterName = "Northwind Haulage", Purpose = VisitPurpose.DieselFuel, ArrivalTime = DateTime.Now.AddHours(-1.2) },
                new YardVisit { VisitId = 102, VehicleReg = "ND 931-204", DriverName = "B. Driver", TransporterName = "Eastgate Freight", Purpose = VisitPurpose.Parking, ArrivalTime = DateTime.Now.AddHours(-3.5) },
                new YardVisit { VisitId = 103, VehicleReg = "KZN 112-980", DriverName = "C. Driver", TransporterName = "Ridgeway Carriers", Purpose = VisitPurpose.DieselFuel, ArrivalTime = DateTime.Now.AddHours(-6.0) }
            };

            // A plain INSERT is enough because the table was empty. Visits start not cleared, with
            // an empty receipt number.
            foreach (var v in seedVisits)
            {
                await conn.ExecuteAsync(@"
                    INSERT INTO local_yard_visits (visit_id, vehicle_reg, is_cleared, receipt_number, json_data, arrival_time)
                    VALUES (@Id, @Reg, 0, '', @Json, @Arr);",
                    new { Id = v.VisitId, Reg = v.VehicleReg, Json = System.Text.Json.JsonSerializer.Serialize(v, _jsonOpts), Arr = v.ArrivalTime.ToString("yyyy-MM-dd HH:mm:ss") });
            }
        }
    }

    /// <summary>
    /// The fallback is used when nothing is cached, the JSON cannot be read, or the name is blank.
    /// The fallback is returned only and never stored, so the next call checks the cache again.
    /// </summary>
    public async Task<CompanyInfo> GetCompanyInfoAsync()
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        var cached = await GetKvAsync<CompanyInfo>(conn, "companyinfo");
        if (cached != null && !string.IsNullOrWhiteSpace(cached.CompanyName)) return cached;
        return new CompanyInfo { CompanyCode = 1, CompanyName = "JALRODEX FUEL TERMINAL" };
    }

    /// <summary>
    /// Policies are applied to the cached depot on every read, so a policy change in settings
    /// affects depots cached before that change.
    /// </summary>
    public async Task<WashbayDepot> GetDepotSettingsAsync(int? depotCode = null)
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        var cached = await GetKvAsync<WashbayDepot>(conn, "depot");
        if (cached != null)
        {
            CloudRepository.ApplyPolicies(cached, _cloudSettings.DepotPolicies);
            return cached;
        }
        // Without a usable cached depot, the configured policies object is returned as the depot.
        return _cloudSettings.DepotPolicies;
    }

    /// <summary>
    /// Returns the cached list when it has at least one depot.
    /// </summary>
    public async Task<List<WashbayDepot>> GetAllDepotsAsync()
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();
        var cached = await GetKvAsync<List<WashbayDepot>>(conn, "depots");
        if (cached != null && cached.Count > 0) return cached;

        // Otherwise it returns a one-item list built from GetDepotSettingsAsync, so callers always
        // get at least one depot.
        return new List<WashbayDepot> { await GetDepotSettingsAsync() };
    }
}
