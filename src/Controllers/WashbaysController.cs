/*
 * Holds shared MySQL schema helpers for washbay orders and the controller's constructor. The
 * static helpers query INFORMATION_SCHEMA for the connection's current database. They add missing
 * columns to washbaytrans, return the column set of washbay_depots, and copy an order's
 * washbaytrans rows into washbaytranshist, creating that table when it is absent. Results are
 * cached per process in three static concurrent dictionaries keyed case-insensitively by database
 * name, so the schema lookups normally run once per database. Each helper opens the connection
 * when it is not open and passes the optional transaction to every command it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class WashbaysController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly Talnomex.Dashboard.Backend.Services.IAuditService _auditService;
        /// <summary>
        /// These optional services default to null in the constructor, so any use of them must
        /// allow for their absence.
        /// </summary>
        private readonly Talnomex.Dashboard.Backend.Services.ITfnService? _tfnService;
        private readonly Talnomex.Dashboard.Backend.Services.IDocumentSequenceService? _documentSequenceService;
        private readonly Talnomex.Dashboard.Backend.Services.ITelegramBotService? _telegramBotService;
        private readonly Talnomex.Dashboard.Backend.Services.IWashbayInvoicingService? _washbayInvoicingService;
        private readonly Talnomex.Dashboard.Backend.Services.ISupplierInvoiceValidator? _supplierInvoiceValidator;

        /// <summary>
        /// Maps database name to the backtick-quoted column list used for archiving. It is written
        /// only when at least one shared column is found, so a database with no shared columns is
        /// looked up again on every call.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _histColListsByDb = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only non-empty sets are stored, so a database lacking washbay_depots is queried again
        /// each time. Callers receive the cached HashSet instance itself, not a new set.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, HashSet<string>> _washbayDepotsColsByDb = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set to true once the column check has run for a database, whether or not every ALTER
        /// succeeded.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _washbayCtrlColsEnsuredByDb = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Adds four VARCHAR(50) notification and Telegram id columns to washbaytrans when they are
        /// missing. Every exception is swallowed, so the caller gets no signal that the check or an
        /// ALTER failed.
        /// </summary>
        public static async Task EnsureWashbayTransControllerColumnsAsync(System.Data.IDbConnection connection, System.Data.IDbTransaction tran = null)
        {
            try
            {
                if (connection.State != System.Data.ConnectionState.Open) connection.Open();

                string dbKey = connection.Database;
                // When the database name is empty, the cache is skipped and the check runs on
                // every call.
                if (!string.IsNullOrEmpty(dbKey) && _washbayCtrlColsEnsuredByDb.TryGetValue(dbKey, out var ensured) && ensured) return;

                // The table name is lowercased for matching, and the set ignores case, so columns
                // are found however their name is cased.
                var cols = (await connection.QueryAsync<string>(@"
                    SELECT COLUMN_NAME
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND LOWER(TABLE_NAME) = 'washbaytrans';", transaction: tran)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                var specs = new[]
                {
                    ("controllernotification", "VARCHAR(50) NULL DEFAULT ''"),
                    ("acontrollernotification", "VARCHAR(50) NULL DEFAULT ''"),
                    ("controller_telegram_id", "VARCHAR(50) NULL DEFAULT ''"),
                    ("acontroller_telegram_id", "VARCHAR(50) NULL DEFAULT ''")
                };

                foreach (var spec in specs)
                {
                    if (!cols.Contains(spec.Item1))
                    {
                        // Each ALTER has its own catch, so one failed column does not stop the
                        // remaining ones from being tried.
                        try
                        {
                            await connection.ExecuteAsync($"ALTER TABLE `washbaytrans` ADD COLUMN `{spec.Item1}` {spec.Item2};", transaction: tran);
                        }
                        catch { /* ignored if already exists or other DB limit */ }
                    }
                }

                if (string.IsNullOrEmpty(dbKey)) dbKey = connection.Database;
                // The flag is set even if an ALTER failed, so a column that failed to add is not
                // retried for this database until the process restarts.
                if (!string.IsNullOrEmpty(dbKey)) _washbayCtrlColsEnsuredByDb[dbKey] = true;
            }
            catch { }
        }

        /// <summary>
        /// Returns the column names of washbay_depots for the current database. Unlike the
        /// column-adding helper, it lets query exceptions propagate to the caller.
        /// </summary>
        public static async Task<HashSet<string>> GetWashbayDepotsColumnsAsync(System.Data.IDbConnection connection, System.Data.IDbTransaction tran = null)
        {
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();
            string dbKey = connection.Database;
            if (!string.IsNullOrEmpty(dbKey) && _washbayDepotsColsByDb.TryGetValue(dbKey, out var cached))
                return cached;

            var cols = (await connection.QueryAsync<string>(@"
                SELECT COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'washbay_depots';", transaction: tran)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(dbKey)) dbKey = connection.Database;
            // An empty set means the table was not found, and it is returned without being cached.
            if (!string.IsNullOrEmpty(dbKey) && cols.Count > 0)
                _washbayDepotsColsByDb[dbKey] = cols;

            // The set ignores case, so Contains("DEPOTCODE") matches a column stored as depotcode.
            return cols;
        }

        /// <summary>
        /// Only the connection factory and the audit service are required. The other services are
        /// stored as given, including null.
        /// </summary>
        public WashbaysController(DbConnectionFactory dbConnectionFactory, Talnomex.Dashboard.Backend.Services.IAuditService auditService, Talnomex.Dashboard.Backend.Services.ITfnService tfnService = null, Talnomex.Dashboard.Backend.Services.IDocumentSequenceService documentSequenceService = null, Talnomex.Dashboard.Backend.Services.ITelegramBotService telegramBotService = null, Talnomex.Dashboard.Backend.Services.IWashbayInvoicingService washbayInvoicingService = null, Talnomex.Dashboard.Backend.Services.ISupplierInvoiceValidator supplierInvoiceValidator = null)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _tfnService = tfnService;
            _documentSequenceService = documentSequenceService;
            _telegramBotService = telegramBotService;
            _washbayInvoicingService = washbayInvoicingService;
            _supplierInvoiceValidator = supplierInvoiceValidator;
        }

        /// <summary>
        /// Does nothing and returns an already completed task, without touching the connection.
        /// </summary>
        private Task EnsureWashbayTfnSchemaAsync(System.Data.IDbConnection connection)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Copies every washbaytrans row with the given ORDERNO into washbaytranshist, using only
        /// the columns both tables share. Failures are logged as warnings and not rethrown, so the
        /// caller's transaction carries on. Output goes to the logger if one is supplied, otherwise
        /// to the console.
        /// </summary>
        public static async Task ArchiveWashbayOrderToHistAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tran, int orderNo, Microsoft.Extensions.Logging.ILogger logger = null)
        {
            try
            {
                if (conn.State != System.Data.ConnectionState.Open) conn.Open();

                string dbName = conn.Database;
                // Discovery runs on a cache miss or when the cached list is empty. A null database
                // name makes TryGetValue throw, and the outer catch turns that into a logged
                // warning.
                if (!_histColListsByDb.TryGetValue(dbName, out var colList) || string.IsNullOrEmpty(colList))
                {
                    var histTblExists = await conn.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(1) 
                        FROM INFORMATION_SCHEMA.TABLES 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND LOWER(TABLE_NAME) = 'washbaytranshist';", transaction: tran);

                    // The table is created only when it is missing. IF NOT EXISTS also covers
                    // another call that creates it between the count and this statement.
                    if (histTblExists == 0)
                    {
                        await conn.ExecuteAsync(@"
                            CREATE TABLE IF NOT EXISTS `washbaytranshist` (
                              `AUTONO` int NOT NULL AUTO_INCREMENT,
                              `ORDERNO` int DEFAULT '0' COMMENT 'ORDER NUMBER',
                              `HORSEREGNO` varchar(20) DEFAULT NULL,
                              `FLEETNO` varchar(10) DEFAULT NULL,
                              `ORDERDATE` date DEFAULT NULL,
                              `MANUALTRAN` char(1) DEFAULT 'Y',
                              `DEPOTCODE` int DEFAULT NULL,
                              `DEPOTPRICE` decimal(15,2) DEFAULT NULL,
                              `AMOUNT` decimal(15,2) DEFAULT NULL,
                              `SUBCODE` varchar(25) DEFAULT NULL,
                              `CAPTUREDATETIME` timestamp NULL DEFAULT NULL,
                              `CAPTUREBY` varchar(10) DEFAULT NULL,
                              `CANCELORDER` char(1) DEFAULT 'N',
                              `CANCELBY` varchar(10) DEFAULT NULL,
                              `CANCELDATETIME` timestamp NULL DEFAULT NULL,
                              `BATCHNUMBER` varchar(15) DEFAULT NULL,
                              `PASTELREF` varchar(20) DEFAULT NULL,
                              `EXPORTED` char(1) DEFAULT 'N',
                              `DOCKET` varchar(20) DEFAULT NULL,
                              `LOADCON` int DEFAULT NULL,
                              `PREVCOMMODITY` int DEFAULT NULL,
                              `NEXTCOMMODITY` int DEFAULT NULL,
                              `DRIVER` varchar(20) DEFAULT NULL,
                              `TIMEIN` time DEFAULT NULL,
                              `TIMEOUT` time DEFAULT NULL,
                              `MEMO` blob,
                              `CINVOICED` char(10) DEFAULT 'N',
                              `CINVNO` varchar(15) DEFAULT NULL,
                              `CINVDATE` date DEFAULT NULL,
                              `CINVPERIOD` int DEFAULT NULL,
                              `CINVEXCL` decimal(18,2) DEFAULT NULL,
                              `CINVVAT` decimal(18,2) DEFAULT NULL,
                              `CINVINCL` decimal(18,2) DEFAULT NULL,
                              `CVATPERC` decimal(15,2) DEFAULT NULL,
                              `SINVOICED` char(10) DEFAULT 'N',
                              `SINVNO` varchar(15) DEFAULT NULL,
                              `SINVDATE` date DEFAULT NULL,
                              `SINVPERIOD` int DEFAULT NULL,
                              `SINVEXCL` decimal(18,2) DEFAULT NULL,
                              `SINVVAT` decimal(18,2) DEFAULT NULL,
                              `SINVINCL` decimal(18,2) DEFAULT NULL,
                              `SVATPERC` decimal(15,2) DEFAULT NULL,
                              `ORDERCOMP` char(10) DEFAULT 'N',
                              `SUPPLIERCODE` varchar(25) DEFAULT NULL,
                              `ORDERCOSTPRICE` decimal(15,2) DEFAULT '0.00',
                              `INVOICECOSTPRICE` decimal(15,2) DEFAULT '0.00',
                              `CINVOICEDBY` varchar(20) DEFAULT NULL,
                              `SINVOICEDBY` varchar(20) DEFAULT NULL,
                              `VEHTYPES` int DEFAULT NULL,
                              `SITECODE` int DEFAULT '0',
                              `COSTGROUP` int DEFAULT '0',
                              `VEHGROUP` int DEFAULT '0',
                              `PREVCOMMDESC` varchar(30) DEFAULT '',
                              `NEXTCOMMDESC` varchar(30) DEFAULT '',
                              `linkclient` char(1) DEFAULT 'N',
                              `BATCHIMPORT` char(1) DEFAULT 'N',
                              `externalorderno` varchar(25) DEFAULT '',
                              `stsuborderno` int DEFAULT NULL,
                              `inprogress` char(1) DEFAULT 'N',
                              `tfnorderno` varchar(100) DEFAULT NULL,
                              `tfnpushed` varchar(1) DEFAULT 'N',
                              `tfnerrormsg` text,
                              `tfnvirtualcardnumber` varchar(100) DEFAULT NULL,
                              `telegram_slip_path` varchar(500) DEFAULT NULL,
                              `telegram_slip_uploaded` varchar(1) DEFAULT 'N',
                              `telegram_slip_count` int DEFAULT '0',
                              `telegram_dispatched` varchar(1) DEFAULT 'N',
                              `telegram_dispatched_at` datetime DEFAULT NULL,
                              PRIMARY KEY (`AUTONO`),
                              KEY `WASHBAYTRANSHIST_ORDERNO_IDX` (`ORDERNO`),
                              KEY `WASHBAYTRANSHIST_HORSEREGNO_IDX` (`HORSEREGNO`),
                              KEY `WASHBAYTRANSHIST_SUBCODE_IDX` (`SUBCODE`),
                              KEY `WASHBAYTRANSHIST_ORDERDATE_IDX` (`ORDERDATE`),
                              KEY `WASHBAYTRANSHIST_CINVOICED_IDX` (`CINVOICED`),
                              KEY `WASHBAYTRANSHIST_SINVOICED_IDX` (`SINVOICED`),
                              KEY `WASHBAYTRANSHIST_DEPOTCODE_IDX` (`DEPOTCODE`)
                            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_ai_ci;
                        ", transaction: tran);

                        try
                        {
                            // The washbayhist view is created only together with a new table, so
                            // an existing database without the view does not gain one here.
                            await conn.ExecuteAsync("CREATE OR REPLACE VIEW `washbayhist` AS SELECT * FROM `washbaytranshist`;", transaction: tran);
                        }
                        catch { /* ignored if lacks DDL rights */ }
                    }

                    // AUTONO, auto-increment and generated columns are left out: the history table
                    // assigns its own AUTONO, and MySQL rejects explicit values for generated
                    // columns.
                    var histCols = (await conn.QueryAsync<string>(@"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND LOWER(TABLE_NAME) = 'washbaytranshist' 
                          AND COLUMN_NAME != 'AUTONO'
                          AND (EXTRA NOT LIKE '%auto_increment%' OR EXTRA IS NULL)
                          AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);", transaction: tran)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // AUTONO is not excluded here, but it drops out of the intersection because
                    // histCols no longer contains it.
                    var washCols = (await conn.QueryAsync<string>(@"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND LOWER(TABLE_NAME) = 'washbaytrans'
                          AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);", transaction: tran)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                    var intersect = histCols.Intersect(washCols, StringComparer.OrdinalIgnoreCase).ToList();
                    if (intersect.Count > 0)
                    {
                        colList = string.Join(", ", intersect.Select(c => "`" + c + "`"));
                        _histColListsByDb[dbName] = colList;
                    }
                }

                // With no shared columns, nothing is inserted and nothing is logged.
                if (!string.IsNullOrEmpty(colList))
                {
                    // The same list is used on both sides so values line up by position. Every
                    // matching row is copied, and each call appends a new snapshot without
                    // checking for earlier ones.
                    string insSql = $"INSERT INTO washbaytranshist ({colList}) SELECT {colList} FROM washbaytrans WHERE ORDERNO = @OrderNo;";
                    await conn.ExecuteAsync(insSql, new { OrderNo = orderNo }, transaction: tran);
                    if (logger != null) logger.LogInformation("Archived washbay order #{OrderNo} snapshot to washbaytranshist.", orderNo);
                    else System.Console.WriteLine($"[WashbayTransHist] Archived snapshot for Order #{orderNo} in DB '{dbName}'.");
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported here, including DDL and discovery errors. Because it is
                // not rethrown, the caller cannot tell an archived order from one that was
                // skipped.
                if (logger != null) logger.LogWarning(ex, "Failed to archive washbay order #{OrderNo} to hist: {Message}", orderNo, ex.Message);
                else System.Console.WriteLine($"[WashbayTransHist Warning] Failed to archive washbay order #{orderNo} to hist: {ex.Message}");
            }
        }
    }
}
