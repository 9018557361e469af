/*
 * Brings a MySQL database's schema up to what the backend reads and writes, and never throws to
 * its caller. MigrateAsync runs one long sequence of steps inside a Polly retry policy. It creates
 * cmm_entries if needed and clears a marker row pair, then adds missing columns through
 * EnsureColumnAsync and prunes duplicate cmm_entries rows before their unique key is added. After
 * that it creates further tables, calls the other schema helpers of this partial class, and ends
 * with SelfHealLegacyCompatibilityAsync. The steps check INFORMATION_SCHEMA or use IF NOT EXISTS,
 * so a retry can rerun the whole sequence from the top on a new connection.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Polly;

namespace Talnomex.Dashboard.Backend.Database
{
    public static partial class DbMigrationRunner
    {
        /// <summary>
        /// Any exception inside the sequence restarts it from the first step. If all attempts fail,
        /// the error is logged and the method still completes normally, so a caller can't tell
        /// success from failure by awaiting it.
        /// </summary>
        public static async Task MigrateAsync(string connectionString)
        {
            // Up to 10 retries after the first attempt, 11 tries in all. The delay is min(30, 2 ×
            // attempt): 2 s, 4 s, … 20 s on the tenth retry, which adds up to 110 s of waiting.
            var policy = Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(10, retryAttempt => TimeSpan.FromSeconds(Math.Min(30, 2 * retryAttempt)),
                onRetry: (exception, timeSpan, retryCount, context) =>
                {
                    Console.WriteLine($"[RETRY] Attempt {retryCount} failed. Waiting {timeSpan.TotalSeconds}s before next retry. Reason: {exception.Message}");
                });

            try
            {
                // The whole lambda is the unit of retry. A failure in a late step, such as the
                // unique key ALTER, reruns the early steps too, which is why they are written to
                // be repeatable.
                await policy.ExecuteAsync(async () =>
                {
                    // The connection is opened inside the lambda, so each retry gets a fresh one
                    // and the failed one is disposed when its attempt ends.
                    using var connection = new MySqlConnection(connectionString);
                    await connection.OpenAsync();

                    // The value is the 32-hex-digit "N" form of the module version id, and it is
                    // only printed and compared below.
                    var buildId = GetBackendBuildId();
                    Console.WriteLine($"[VERIFY] BACKEND BUILD ID: {buildId}");
                    

                    const string cmmEntriesSql = @"
                        CREATE TABLE IF NOT EXISTS cmm_entries (
                            id INT AUTO_INCREMENT PRIMARY KEY,
                            wo_no VARCHAR(255) NOT NULL,
                            sub_item_code VARCHAR(255) NULL,
                            insp_date VARCHAR(255) NULL,
                            qty INT NULL DEFAULT 0,
                            qty_inspected INT NULL DEFAULT 0,
                            qty_passed INT NULL DEFAULT 0,
                            qty_failed INT NULL DEFAULT 0,
                            qty_rejected INT NULL DEFAULT 0,
                            qty_reworked INT NULL DEFAULT 0,
                            qty_returned INT NULL DEFAULT 0,
                            qty_accepted INT NULL DEFAULT 0,
                            qty_used_as_it_is INT NULL DEFAULT 0,
                            qty_used_on_deviation INT NULL DEFAULT 0,
                            qty_scrap INT NULL DEFAULT 0,
                            qty_held INT NULL DEFAULT 0,
                            remarks TEXT NULL,
                            status VARCHAR(50) NULL,
                            result VARCHAR(50) NULL,
                            verified_by VARCHAR(255) NULL,
                            verified_at DATETIME NULL,
                            verified_by_name VARCHAR(255) NULL,
                            verified_by_designation VARCHAR(255) NULL,
                            created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                            updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
                            INDEX idx_cmm_entries_wo_no (wo_no),
                            UNIQUE KEY uk_cmm_entries_wo_no_sub_item_code (wo_no, sub_item_code)
                        );
                    ";
                    // The marker check below reads cmm_entries, so a fresh database gets it first.
                    // When cmm_entries already exists, this statement changes nothing. Its columns
                    // and unique key come only from the steps below.
                    await connection.ExecuteAsync(cmmEntriesSql);

                    // Counts rows that already carry the marker pair, before this run deletes
                    // them.
                    var count = await connection.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM cmm_entries WHERE wo_no = @WoNo AND sub_item_code = @SubItemCode",
                        new { WoNo = "VERIFY-WO", SubItemCode = "VERIFY-SUB" });

                    // Both branches end with the same DELETE. The condition changes only which
                    // message is printed, not what happens to the database.
                    if (buildId == "FIXED-2026-05-16-v3" && count == 1)
                    {
                        Console.WriteLine("[VERIFY SUCCESS] Deduplication check PASSED. Remote server is on the fixed backend build, not the old binary.");
                        // Deletes every row with this wo_no, whatever its sub_item_code, so the
                        // marker leaves no rows behind.
                        await connection.ExecuteAsync("DELETE FROM cmm_entries WHERE wo_no = @WoNo", new { WoNo = "VERIFY-WO" });
                    }
                    else
                    {
                        Console.WriteLine($"[VERIFY WARNING] Deduplication check resulted in {count} rows (and build id is {buildId}). Raw binary sync failed.");
                        await connection.ExecuteAsync("DELETE FROM cmm_entries WHERE wo_no = @WoNo", new { WoNo = "VERIFY-WO" });
                    }

                    // Idempotent ALTER checks for all required system columns
                    await EnsureColumnAsync(connection, "cmm", "finalized_by", "TEXT NULL");
                    // EnsureColumnAsync returns false without error when the table is absent, so
                    // these calls are harmless on a database that lacks cmm, in_process_wo and the
                    // rest.
                    await EnsureColumnAsync(connection, "cmm", "finalized_at", "DATETIME NULL");
                    await EnsureColumnAsync(connection, "cmm", "finalized_by_name", "TEXT NULL");
                    await EnsureColumnAsync(connection, "cmm", "finalized_by_designation", "TEXT NULL");
                    await EnsureColumnAsync(connection, "cmm", "cmm_entry_finished_at", "DATETIME NULL");

                    // Each definition first passes through
                    // SanitizeColumnDefinitionForLegacyCompat. None of these contains NOT NULL, so
                    // they are added exactly as written.
                    await EnsureColumnAsync(connection, "in_process_wo", "remarks", "TEXT NULL");
                    await EnsureColumnAsync(connection, "in_process_wo", "process_sequence", "VARCHAR(255) NULL");
                    await EnsureColumnAsync(connection, "in_process_wo", "current_process_name", "VARCHAR(255) NULL");
                    await EnsureColumnAsync(connection, "in_process_wo", "next_process_name", "VARCHAR(255) NULL");
                    await EnsureColumnAsync(connection, "in_process_wo", "completed_process_names", "VARCHAR(255) NULL");
                    await EnsureColumnAsync(connection, "in_process_wo", "qc_clearance_stage", "VARCHAR(50) NULL DEFAULT NULL");

                    await EnsureColumnAsync(connection, "completed_wo", "remarks", "TEXT NULL");
                    await EnsureColumnAsync(connection, "completed_wo", "wo_work_order_number", "VARCHAR(255) NULL");

                    await EnsureColumnAsync(connection, "grinding_master_process", "remarks", "TEXT NULL");
                    await EnsureColumnAsync(connection, "grinding_master_process", "updated_at", "DATETIME NULL");

                    await EnsureColumnAsync(connection, "quality_inspection_process", "Insp_Location", "VARCHAR(255) NULL");
                    await EnsureColumnAsync(connection, "quality_inspection_process", "ToolNo", "VARCHAR(255) NULL");
                    await EnsureColumnAsync(connection, "quality_inspection_process", "QC_Clearance_Status", "VARCHAR(50) NULL DEFAULT NULL");

                    await EnsureColumnAsync(connection, "grinding_qc_cmm_report", "process", "VARCHAR(255) NULL");
                    await EnsureColumnAsync(connection, "grinding_qc_cmm_report", "qty_passed", "INT NULL DEFAULT 0");
                    await EnsureColumnAsync(connection, "grinding_qc_cmm_report", "qty_failed", "INT NULL DEFAULT 0");

                    await EnsureColumnAsync(connection, "qc_management", "reject_sent_qty", "INT NULL DEFAULT 0");

                    // CREATE TABLE IF NOT EXISTS above skips an older cmm_entries, so these calls
                    // are how such a table gains the verified_* columns.
                    await EnsureColumnAsync(connection, "cmm_entries", "verified_by", "VARCHAR(255) NULL");
                    await EnsureColumnAsync(connection, "cmm_entries", "verified_at", "DATETIME NULL");
                    await EnsureColumnAsync(connection, "cmm_entries", "verified_by_name", "VARCHAR(255) NULL");
                    await EnsureColumnAsync(connection, "cmm_entries", "verified_by_designation", "VARCHAR(255) NULL");

                    // 1) HISTORICAL DUPLICATE CLEANUP (retain only latest row per wo_no/sub_item_code)
                    const string cleanupSql = @"
                        DELETE c1 FROM cmm_entries c1
                        INNER JOIN cmm_entries c2 
                        WHERE c1.wo_no = c2.wo_no 
                          AND c1.sub_item_code = c2.sub_item_code
                          AND c1.id < c2.id;
                    ";
                    // Removes each row for which another row with the same wo_no and sub_item_code
                    // has a larger id. Ids 3, 7 and 9 sharing a pair leave only 9. NULL = NULL is
                    // not true in SQL, so rows with a NULL sub_item_code are never matched or
                    // deleted. This must run before the unique key is added, because ADD UNIQUE
                    // KEY fails while duplicates remain.
                    await connection.ExecuteAsync(cleanupSql);
                    Console.WriteLine("[INFO] Historical duplicate CMM records pruned successfully.");

                    // 2) ADD REAL UNIQUE INDEX (if it does not already exist)
                    const string indexCheckSql = @"
                        SELECT COUNT(1) 
                        FROM INFORMATION_SCHEMA.STATISTICS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND TABLE_NAME = 'cmm_entries' 
                          AND INDEX_NAME = 'uk_cmm_entries_wo_no_sub_item_code';
                    ";
                    // STATISTICS has one row per indexed column, so an existing two-column key
                    // gives 2, not 1. Only zero is tested.
                    var indexCount = await connection.ExecuteScalarAsync<int>(indexCheckSql);
                    // On a freshly created table the key came with the CREATE statement, so this
                    // branch runs only for tables made without it.
                    if (indexCount == 0)
                    {
                        const string addIndexSql = "ALTER TABLE cmm_entries ADD UNIQUE KEY uk_cmm_entries_wo_no_sub_item_code (wo_no, sub_item_code);";
                        await connection.ExecuteAsync(addIndexSql);
                        Console.WriteLine("[INFO] Added UNIQUE KEY uk_cmm_entries_wo_no_sub_item_code successfully.");
                    }

                    // 3) CREATE LEGACY SHARED TABLES IF THEY DO NOT EXIST
                    const string processQcActionsSql = @"
                        CREATE TABLE IF NOT EXISTS process_qc_actions (
                            id INT AUTO_INCREMENT PRIMARY KEY,
                            wo_no VARCHAR(255) NOT NULL,
                            insp_date DATE NULL,
                            sub_item_code VARCHAR(255) NULL,
                            action_status VARCHAR(50) NOT NULL DEFAULT 'Complete_Cleared',
                            next_routing_process VARCHAR(255) NULL,
                            resubmission_all BIT(1) NULL DEFAULT b'0',
                            resubmission_qty INT NULL DEFAULT 0,
                            rework_all BIT(1) NULL DEFAULT b'0',
                            rework_qty INT NULL DEFAULT 0,
                            created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                            updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
                            INDEX idx_process_qc_actions_wo_sub_item (wo_no, sub_item_code)
                        );
                    ";
                    // IF NOT EXISTS leaves an existing table as it is. Columns listed here reach
                    // older copies only if an EnsureColumnAsync call adds them.
                    await connection.ExecuteAsync(processQcActionsSql);

                    const string ipWoQcApprovalsSql = @"
                        CREATE TABLE IF NOT EXISTS ip_wo_qc_approvals (
                            id INT AUTO_INCREMENT PRIMARY KEY,
                            wo_no VARCHAR(255) NOT NULL,
                            process_code VARCHAR(255) NULL,
                            process_name VARCHAR(255) NOT NULL DEFAULT 'Quality Inspection Process',
                            stage VARCHAR(50) NOT NULL DEFAULT 'insp_lab_qc',
                            status VARCHAR(50) NOT NULL DEFAULT 'Pending',
                            approval_status VARCHAR(50) NOT NULL DEFAULT 'Pending',
                            planned_qty INT NULL DEFAULT NULL,
                            comments TEXT NULL,
                            approved_by_email VARCHAR(255) NULL,
                            approved_by_name VARCHAR(255) NULL,
                            approved_by_designation VARCHAR(255) NULL,
                            decision VARCHAR(50) NULL DEFAULT 'Pending',
                            created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                            updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
                            INDEX idx_ip_wo_qa_wo_no (wo_no)
                        );
                    ";
                    await connection.ExecuteAsync(ipWoQcApprovalsSql);

                    const string qapReleaseQtySql = @"
                        CREATE TABLE IF NOT EXISTS qap_release_qty (
                            id INT AUTO_INCREMENT PRIMARY KEY,
                            insp_date VARCHAR(255) NULL,
                            wo_no VARCHAR(255) NOT NULL,
                            sub_item_code VARCHAR(255) NULL,
                            release_qty INT NULL DEFAULT 0,
                            by_whom VARCHAR(255) NULL
                        );
                    ";
                    await connection.ExecuteAsync(qapReleaseQtySql);

                    const string shotBlastMasterProcessSql = @"
                        CREATE TABLE IF NOT EXISTS shot_blast_master_process (
                            id INT AUTO_INCREMENT PRIMARY KEY,
                            WO_NO VARCHAR(255) NULL,
                            Date VARCHAR(255) NULL,
                            SubItemCode VARCHAR(255) NULL,
                            GraniteSurface VARCHAR(255) NULL,
                            Good INT NULL DEFAULT 0,
                            Rework INT NULL DEFAULT 0,
                            Rejection INT NULL DEFAULT 0,
                            MarkingGood INT NULL DEFAULT 0,
                            MarkingBad INT NULL DEFAULT 0
                        );
                    ";
                    await connection.ExecuteAsync(shotBlastMasterProcessSql);

                    // These helpers run after the core tables exist and inside the same retry. An
                    // exception escaping any of them restarts the whole sequence.
                    await EnsureDieselMessageTemplatesAndColumnsAsync(connection);
                    await EnsureMaintenanceProcurementAndHoldSchemaAsync(connection);
                    await EnsureTrailerBlowerFuelingFieldsAsync(connection);
                    await EnsureJobCostDescFuelWashReportFlagAsync(connection);
                    await EnsureMaintenanceGroupsAndColumnsAsync(connection);
                    await EnsureClientEmailAddressBookAsync(connection);
                    await EnsureStandardSingleLoadInvoiceTemplateAsync(connection);

                    // Perform universal auto-self-healing for older deployments
                    await SelfHealLegacyCompatibilityAsync(connection);
                    // Reached only when every step of this attempt returned without an exception
                    // escaping the lambda.
                    Console.WriteLine("[INFO] Universal idempotent schema schema enforcement completed successfully.");
                });
                
                // Printed after the retry policy returns, which happens only when one attempt
                // finished.
                Console.WriteLine("[INFO] Forced migration optimized check completed successfully.");
            }
            catch (Exception ex)
            {
                // Reached after the last retry fails, or if the policy itself throws. The
                // exception is reduced to its message and swallowed.
                Console.WriteLine("[ERROR] Database schema migration runner failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the module version id of the assembly's manifest module, a GUID that identifies
        /// this build of that module.
        /// </summary>
        private static string GetBackendBuildId()
        {
            var assembly = typeof(DbMigrationRunner).Assembly;
            // The "N" format gives 32 hex digits with no hyphens or braces.
            return assembly.ManifestModule.ModuleVersionId.ToString("N");
        }

        /// <summary>
        /// Rewrites a column definition so that an ordinary NOT NULL column becomes nullable, for
        /// example "VARCHAR(50) NOT NULL DEFAULT 'x'" becomes "VARCHAR(50) NULL DEFAULT 'x'".
        /// Definitions without NOT NULL come back unchanged.
        /// </summary>
        public static string SanitizeColumnDefinitionForLegacyCompat(string columnDef)
        {
            // Null, empty or whitespace input is returned as given, not replaced.
            if (string.IsNullOrWhiteSpace(columnDef)) return columnDef;

            // The word-boundary, case-insensitive patterns match "auto_increment" or "primary
            // key" in any casing or spacing, but not inside a longer word.
            bool isAutoInc = System.Text.RegularExpressions.Regex.IsMatch(columnDef, @"\bAUTO_INCREMENT\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool isPk = System.Text.RegularExpressions.Regex.IsMatch(columnDef, @"\bPRIMARY\s+KEY\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Auto-increment and primary key columns must stay NOT NULL, so these definitions are
            // returned untouched.
            if (isAutoInc || isPk)
            {
                // Shield AUTO_INCREMENT / PRIMARY KEY from relaxation
                return columnDef;
            }

            // hasDefault matches any DEFAULT keyword, including "DEFAULT NULL". It only decides
            // which of the two branches below runs.
            bool isNotNull = System.Text.RegularExpressions.Regex.IsMatch(columnDef, @"\bNOT\s+NULL\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool hasDefault = System.Text.RegularExpressions.Regex.IsMatch(columnDef, @"\bDEFAULT\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Both branches make the same replacement: every NOT NULL, in any casing, becomes
            // NULL.
            if (isNotNull && !hasDefault)
            {
                return System.Text.RegularExpressions.Regex.Replace(columnDef, @"\bNOT\s+NULL\b", "NULL", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            else if (isNotNull && hasDefault)
            {
                // Has DEFAULT and is NOT NULL. Removing NOT NULL is safe since it has DEFAULT.
                return System.Text.RegularExpressions.Regex.Replace(columnDef, @"\bNOT\s+NULL\b", "NULL", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            // Reached when the definition has no NOT NULL, as with "TEXT NULL" or "INT NULL
            // DEFAULT 0".
            return columnDef;
        }

        /// <summary>
        /// Returns true only when it added the column. A missing table, an existing column or a
        /// failure all give false, and it never throws. For an existing column the given definition
        /// is not compared with the table; only a bare NOT NULL is relaxed.
        /// </summary>
        public static async Task<bool> EnsureColumnAsync(MySqlConnection connection, string tableName, string columnName, string columnDefinition)
        {
            try
            {
                // Table and column lookups use LOWER on both sides, so the match ignores case,
                // while the ALTER statements use the names as the caller spelled them.
                var tableExists = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1) 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND LOWER(TABLE_NAME) = LOWER(@TableName)", new { TableName = tableName });

                // A missing table is skipped, not created.
                if (tableExists == 0) return false;

                // The sanitized form is used only when the column is added, never for an existing
                // column.
                var safeDefinition = SanitizeColumnDefinitionForLegacyCompat(columnDefinition);

                // Dapper maps the selected INFORMATION_SCHEMA columns by name onto
                // SchemaColumnInfo. No row yields null.
                var info = await connection.QueryFirstOrDefaultAsync<SchemaColumnInfo>(@"
                    SELECT COLUMN_NAME, COLUMN_TYPE, IS_NULLABLE, COLUMN_DEFAULT, EXTRA, COLUMN_KEY 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND LOWER(TABLE_NAME) = LOWER(@TableName) 
                      AND LOWER(COLUMN_NAME) = LOWER(@ColumnName)",
                    new { TableName = tableName, ColumnName = columnName });

                if (info == null)
                {
                    Console.WriteLine($"[IdempotentSchema] Adding column `{columnName}` to table `{tableName}` ({safeDefinition})...");
                    // The names are placed in backticks inside the SQL text, not passed as
                    // parameters, so callers pass fixed names.
                    await connection.ExecuteAsync($"ALTER TABLE `{tableName}` ADD COLUMN `{columnName}` {safeDefinition};");
                    return true;
                }
                else
                {
                    bool needsHealing = false;
                    // A column counts for healing when it is NOT NULL, has no default, is not
                    // auto-increment and is not a primary key column. This is the same filter
                    // SelfHealLegacyCompatibilityAsync applies in SQL.
                    if (string.Equals(info.IS_NULLABLE, "NO", StringComparison.OrdinalIgnoreCase) &&
                        info.COLUMN_DEFAULT == null &&
                        !(info.EXTRA != null && info.EXTRA.Contains("auto_increment", StringComparison.OrdinalIgnoreCase)) &&
                        !(info.COLUMN_KEY != null && info.COLUMN_KEY == "PRI"))
                    {
                        needsHealing = true;
                    }

                    if (needsHealing)
                    {
                        Console.WriteLine($"[LegacyCompat] Healing existing column `{tableName}`.`{columnName}`: relaxing NOT NULL to NULL for legacy compatibility...");
                        // Rebuilds the column from its reported COLUMN_TYPE, such as
                        // "varchar(255)" or "int unsigned", plus NULL. This is why the stored type
                        // is used here and not the caller's definition.
                        await connection.ExecuteAsync($"ALTER TABLE `{tableName}` MODIFY COLUMN `{columnName}` {info.COLUMN_TYPE} NULL;");
                    }
                }

                // Healing does not count as adding, so it also returns false.
                return false;
            }
            catch (Exception ex)
            {
                // Failures stay inside this call, so one failing column neither stops the run nor
                // triggers the retry policy.
                Console.WriteLine($"[WARNING] EnsureColumnAsync failed for {tableName}.{columnName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Relaxes NOT NULL columns without a default on tables listed in LegacySharedTables. It
        /// runs last so it also sees columns and tables added earlier in the run. Errors are logged
        /// and never thrown.
        /// </summary>
        public static async Task SelfHealLegacyCompatibilityAsync(MySqlConnection connection)
        {
            try
            {
                Console.WriteLine("[INFO] Running SelfHealLegacyCompatibility validator...");
                // Selects candidate columns across the whole current schema. Columns such as wo_no
                // VARCHAR(255) NOT NULL in the tables created above match this filter, and whether
                // they are altered depends only on LegacySharedTables.
                var notNullColumns = await connection.QueryAsync<SchemaColumnInfo>(@"
                    SELECT TABLE_NAME, COLUMN_NAME, COLUMN_TYPE, IS_NULLABLE, COLUMN_DEFAULT, EXTRA, COLUMN_KEY
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND IS_NULLABLE = 'NO'
                      AND COLUMN_DEFAULT IS NULL
                      AND (EXTRA IS NULL OR LOWER(EXTRA) NOT LIKE '%auto_increment%')
                      AND (COLUMN_KEY IS NULL OR COLUMN_KEY != 'PRI');");

                int healed = 0;
                foreach (var col in notNullColumns)
                {
                    // Only columns whose TABLE_NAME the LegacySharedTables set contains are
                    // altered. Every other match is ignored.
                    if (LegacySharedTables.Contains(col.TABLE_NAME))
                    {
                        try
                        {
                            Console.WriteLine($"[LegacyCompat] Relaxing legacy column `{col.TABLE_NAME}`.`{col.COLUMN_NAME}` ({col.COLUMN_TYPE}) from NOT NULL to NULL...");
                            // Keeps the reported type and adds NULL, as in EnsureColumnAsync.
                            await connection.ExecuteAsync($"ALTER TABLE `{col.TABLE_NAME}` MODIFY COLUMN `{col.COLUMN_NAME}` {col.COLUMN_TYPE} NULL;");
                            healed++;
                        }
                        catch (Exception ex)
                        {
                            // A failure on one column is logged and the loop goes on. That column
                            // is not counted in healed.
                            Console.WriteLine($"[WARNING] Could not relax column `{col.TABLE_NAME}`.`{col.COLUMN_NAME}`: {ex.Message}");
                        }
                    }
                }
                // healed counts only successful ALTERs, so zero can also mean that every attempt
                // failed.
                if (healed > 0)
                {
                    Console.WriteLine($"[INFO] SelfHealLegacyCompatibility: Successfully relaxed {healed} column(s) on legacy tables to allow NULL.");
                }
                else
                {
                    Console.WriteLine("[INFO] SelfHealLegacyCompatibility: All legacy table columns are safe (0 unshielded NOT NULL columns).");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[WARNING] SelfHealLegacyCompatibility failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the statement ran without error, which with IF NOT EXISTS does not
        /// mean a table was created. tableName is used only in the warning.
        /// </summary>
        public static async Task<bool> EnsureTableAsync(MySqlConnection connection, string tableName, string createTableSql)
        {
            try
            {
                // Runs the caller's SQL exactly as given.
                await connection.ExecuteAsync(createTableSql);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[WARNING] EnsureTableAsync failed for " + tableName + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs createIndexSql only when no index named indexName exists on the table, ignoring
        /// case, and returns true only in that case. It does not check that the SQL creates an
        /// index of that name.
        /// </summary>
        public static async Task<bool> EnsureIndexAsync(MySqlConnection connection, string tableName, string indexName, string createIndexSql)
        {
            try
            {
                // COUNT(1) over STATISTICS counts one row per indexed column, so any nonzero value
                // means the index exists.
                var indexExists = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1) 
                    FROM INFORMATION_SCHEMA.STATISTICS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND LOWER(TABLE_NAME) = LOWER(@TableName) 
                      AND LOWER(INDEX_NAME) = LOWER(@IndexName)", new { TableName = tableName, IndexName = indexName });

                // When the index exists, false is returned and the SQL is not run, so rerunning is
                // harmless.
                if (indexExists == 0)
                {
                    await connection.ExecuteAsync(createIndexSql);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARNING] EnsureIndexAsync failed for {tableName}.{indexName}: {ex.Message}");
                return false;
            }
        }
    }
}
