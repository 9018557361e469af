/*
 * Keeps a local SQLite database file for offline work. It holds caches of debtors, vehicles and
 * drivers, local fuel and wash orders, payments, yard and breakdown records, shop data, shifts,
 * and an outbox queue of operations waiting to sync. The schema is created lazily the first time a
 * connection is requested, and a semaphore ensures that concurrent first callers run it only once.
 * After that, OpenConnectionAsync simply opens a fresh connection on the same file. Each returned
 * connection is already open, and the caller must dispose it.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using System;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace JALRODEX.Terminal.Data
{
    public class LocalSqliteDatabase
    {
        private readonly string _dbPath;
        private readonly string _connectionString;
        /// <summary>
        /// Set only after schema creation succeeds, so a failed attempt is retried on the next
        /// call.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Single-slot semaphore that serializes schema creation. It is held across awaits, which a
        /// lock statement cannot do.
        /// </summary>
        private readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);

        public string DatabaseFilePath => _dbPath;

        public LocalSqliteDatabase(string contentRootPath = null)
        {
            // Without a content root, the application's base directory is used, so the file sits
            // in App_Data beside the binaries.
            string basePath = contentRootPath ?? AppContext.BaseDirectory;
            string appDataDir = Path.Combine(basePath, "App_Data");
            // A failure to create the folder is swallowed here. It surfaces later, when opening a
            // connection cannot create the file.
            try { Directory.CreateDirectory(appDataDir); } catch { }

            _dbPath = Path.Combine(appDataDir, "jalrodex_local.db");
            
            // ReadWriteCreate creates the file on first open, and Cache=Shared lets connections in
            // this process share one SQLite cache.
            _connectionString = $"Data Source={_dbPath};Mode=ReadWriteCreate;Cache=Shared";
        }

        /// <summary>
        /// Makes sure the schema exists before the first connection is handed out, so callers can
        /// query the tables straight away.
        /// </summary>
        public async Task<DbConnection> OpenConnectionAsync()
        {
            await EnsureInitializedAsync();
            var conn = await OpenSqliteConnectionCoreAsync();
            return conn;
        }

        /// <summary>
        /// NoInlining keeps this method as its own frame instead of letting the JIT merge it into
        /// its callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<DbConnection> OpenSqliteConnectionCoreAsync()
        {
            var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();
            return conn;
        }

        /// <summary>
        /// Alias for EnsureInitializedAsync, for explicit start-up warm-up. Repeated calls are
        /// cheap once initialization has finished.
        /// </summary>
        public Task InitializeAsync() => EnsureInitializedAsync();

        public async Task EnsureInitializedAsync()
        {
            // Unlocked fast path. The flag is checked again after taking the semaphore, because
            // another caller may have finished initialization while this one waited.
            if (_initialized) return;
            await _initLock.WaitAsync();
            try
            {
                if (_initialized) return;
                await EnsureInitializedCoreAsync();
                _initialized = true;
            }
            finally
            {
                // Released in finally, so an exception from schema creation does not leave later
                // callers waiting forever.
                _initLock.Release();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task EnsureInitializedCoreAsync()
        {
            // A dedicated connection is used for setup and disposed at the end, separate from the
            // connections callers receive.
            var conn = new SqliteConnection(_connectionString);
            try
            {
                await conn.OpenAsync();

                // WAL journal mode is recorded in the database file, so later connections use it
                // too. synchronous = NORMAL is a per-connection setting and applies only to this
                // setup connection.
                await conn.ExecuteAsync("PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL;");

                // Every statement uses CREATE TABLE IF NOT EXISTS, so running this on an existing
                // file does no harm, but it never alters existing tables; a column added here
                // reaches only newly created databases. Order and queue rows keep temporary and
                // live order and invoice numbers side by side. The UNIQUE transaction_guid in
                // sync_outbox_queue makes a second insert with the same GUID fail, and status and
                // attempt_count default to PENDING and 0.
                await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS local_kv_store (
                    key TEXT PRIMARY KEY,
                    value_json TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS cache_debtors (
                    subcode TEXT PRIMARY KEY,
                    subname TEXT NOT NULL DEFAULT '',
                    json_data TEXT NOT NULL,
                    offline_pending_amount REAL NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS cache_vehicles (
                    regno TEXT PRIMARY KEY,
                    fleetno TEXT NOT NULL DEFAULT '',
                    subcode TEXT NOT NULL DEFAULT ''
                );

                CREATE TABLE IF NOT EXISTS cache_drivers (
                    subcode TEXT NOT NULL,
                    driverno TEXT NOT NULL,
                    firstnames TEXT NOT NULL DEFAULT '',
                    PRIMARY KEY (subcode, driverno)
                );

                CREATE TABLE IF NOT EXISTS local_fuel_orders (
                    order_no INTEGER PRIMARY KEY,
                    horse_reg TEXT NOT NULL DEFAULT '',
                    subcode TEXT NOT NULL DEFAULT '',
                    busy_dispense TEXT NOT NULL DEFAULT 'N',
                    invoiced TEXT NOT NULL DEFAULT 'N',
                    cancel_order TEXT NOT NULL DEFAULT 'N',
                    is_offline_created INTEGER NOT NULL DEFAULT 0,
                    temp_invoice_no TEXT NULL,
                    live_order_no INTEGER NULL,
                    live_invoice_no TEXT NULL,
                    json_data TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS local_wash_orders (
                    order_no INTEGER PRIMARY KEY,
                    horse_reg TEXT NOT NULL DEFAULT '',
                    subcode TEXT NOT NULL DEFAULT '',
                    busy_wash TEXT NOT NULL DEFAULT 'N',
                    cinvoiced TEXT NOT NULL DEFAULT 'N',
                    cancel_order TEXT NOT NULL DEFAULT 'N',
                    is_offline_created INTEGER NOT NULL DEFAULT 0,
                    temp_invoice_no TEXT NULL,
                    live_order_no INTEGER NULL,
                    live_invoice_no TEXT NULL,
                    json_data TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS local_wash_queue (
                    job_id INTEGER PRIMARY KEY,
                    order_no INTEGER NOT NULL,
                    status TEXT NOT NULL DEFAULT 'AUTHORIZED',
                    completed TEXT NOT NULL DEFAULT 'N',
                    temp_invoice_no TEXT NULL,
                    live_invoice_no TEXT NULL,
                    json_data TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS local_completed_wash_slips (
                    order_no INTEGER PRIMARY KEY,
                    invoice_no TEXT NOT NULL DEFAULT '',
                    horse_reg TEXT NOT NULL DEFAULT '',
                    subname TEXT NOT NULL DEFAULT '',
                    completed_at TEXT NOT NULL,
                    summary_json TEXT NOT NULL,
                    slip_result_json TEXT NULL
                );

                CREATE TABLE IF NOT EXISTS local_depot_payments (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    depotcode INTEGER NOT NULL DEFAULT 12,
                    system_module TEXT NOT NULL DEFAULT 'WASHBAY',
                    order_no INTEGER NOT NULL DEFAULT 0,
                    invoice_no TEXT NOT NULL DEFAULT '',
                    payment_type TEXT NOT NULL DEFAULT 'ACCOUNT',
                    amount_incl REAL NOT NULL DEFAULT 0,
                    cashed_up TEXT NOT NULL DEFAULT 'N',
                    cashup_id INTEGER NULL,
                    json_data TEXT NOT NULL,
                    captured_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS local_yard_visits (
                    visit_id INTEGER PRIMARY KEY AUTOINCREMENT,
                    vehicle_reg TEXT NOT NULL DEFAULT '',
                    is_cleared INTEGER NOT NULL DEFAULT 0,
                    receipt_number TEXT NOT NULL DEFAULT '',
                    json_data TEXT NOT NULL,
                    arrival_time TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS local_breakdown_logs (
                    log_id INTEGER PRIMARY KEY AUTOINCREMENT,
                    service_reg TEXT NOT NULL DEFAULT '',
                    target_reg TEXT NOT NULL DEFAULT '',
                    status TEXT NOT NULL DEFAULT 'ON_SITE',
                    json_data TEXT NOT NULL,
                    arrival_time TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS local_shop_products (
                    stock_code TEXT PRIMARY KEY,
                    department TEXT NOT NULL DEFAULT '',
                    barcode TEXT NOT NULL DEFAULT '',
                    description TEXT NOT NULL DEFAULT '',
                    stock_on_hand REAL NOT NULL DEFAULT 0,
                    json_data TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS local_shop_sales (
                    sale_id INTEGER PRIMARY KEY AUTOINCREMENT,
                    invoice_number TEXT NOT NULL DEFAULT '',
                    sale_date TEXT NOT NULL,
                    json_data TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS local_shifts (
                    shift_number INTEGER PRIMARY KEY,
                    status TEXT NOT NULL DEFAULT 'OPEN',
                    opened_at TEXT NOT NULL,
                    closed_at TEXT NULL,
                    shift_json TEXT NOT NULL,
                    recon_json TEXT NULL
                );

                CREATE TABLE IF NOT EXISTS sync_outbox_queue (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    transaction_guid TEXT UNIQUE NOT NULL,
                    depotcode INTEGER NOT NULL DEFAULT 12,
                    module TEXT NOT NULL,
                    operation_type TEXT NOT NULL,
                    temp_order_no INTEGER NULL,
                    temp_invoice_no TEXT NULL,
                    live_order_no INTEGER NULL,
                    live_invoice_no TEXT NULL,
                    payload_json TEXT NOT NULL,
                    status TEXT NOT NULL DEFAULT 'PENDING',
                    attempt_count INTEGER NOT NULL DEFAULT 0,
                    last_error TEXT NULL,
                    created_at TEXT NOT NULL,
                    synced_at TEXT NULL
                );
            ");
            }
            finally
            {
                // Disposal closes the setup connection whether or not the statements succeeded.
                conn?.Dispose();
            }
        }
    }
}
