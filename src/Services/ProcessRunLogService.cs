/*
 * Records runs of scheduled data pull and push processes in one process_run_logs table and serves
 * them back as dashboard cards and paged history. RecordRunAsync normalises a run request and
 * upserts one LATEST row per process key. When the run processed rows or hit a problem, it also
 * appends a HISTORY row. GetSummaryAsync combines the LATEST rows with per-process enable flags
 * and intervals read from companyinfo, producing one card per tracked key in a fixed order plus
 * 24-hour error and today's processed totals from HISTORY rows. GetHistoryAsync filters and pages
 * the HISTORY rows, and all three call EnsureTableExistsAsync first, which creates the table once
 * per database name and remembers it in a static cache shared by every instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Holds no per-call state beyond the injected factory and logger; the table cache is static,
    /// so it outlives instances and is shared across them.
    /// </summary>
    public class ProcessRunLogService : IProcessRunLogService
    {
        /// <summary>
        /// Database names (trimmed, case-insensitive, blank mapped to "default") for which CREATE
        /// TABLE has already succeeded in this process. Only the presence of a key is consulted;
        /// the bool value is never read. A table dropped after its name is cached here is not
        /// recreated until the process restarts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _ensuredDatabases = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fixed membership and order of summary cards: GetSummaryAsync emits exactly one card per
        /// entry here, in this order, and ignores LATEST rows whose key is not listed. A key added
        /// here without a case in both switches of GetSummaryAsync shows as disabled with a
        /// 15-minute interval.
        /// </summary>
        private static readonly string[] TrackedProcessOrder = new[]
        {
            "TALNOMEX_DIESEL_PULL",
            "TALNOMEX_WASHBAY_PULL",
            "TALNOMEX_LOAD_PUSH",
            "TFN_INVOICE_PULL",
            "FUELU2_INVOICE_PULL",
            "FMS_INVOICE_PULL",
            "MELNEZO_INVOICE_PULL",
            "TFFL_INVOICE_PULL",
            "BBSOFT_INVOICE_PULL",
            "RPS_INVOICE_PULL",
            "DEPOTFLOW_INVOICE_PULL",
            "TUNGSTEN_INVOICE_PULL"
        };

        /// <summary>
        /// Supplies the connections that RecordRunAsync (when none is passed in), GetSummaryAsync
        /// and GetHistoryAsync create and dispose themselves.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly ILogger<ProcessRunLogService> _logger;

        public ProcessRunLogService(
            DbConnectionFactory dbConnectionFactory,
            ILogger<ProcessRunLogService> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
        }

        /// <summary>
        /// One table holds both row kinds. The unique latest_key allows one LATEST row per process
        /// key, while HISTORY rows leave latest_key NULL, and MySQL unique indexes accept any
        /// number of NULLs, so history rows never collide with each other.
        /// </summary>
        public const string CreateTableSql = @"
            CREATE TABLE IF NOT EXISTS `process_run_logs` (
                `id` BIGINT NOT NULL AUTO_INCREMENT,
                `entry_type` VARCHAR(16) NOT NULL DEFAULT 'HISTORY',
                `latest_key` VARCHAR(64) NULL,
                `process_key` VARCHAR(64) NOT NULL,
                `process_name` VARCHAR(120) NOT NULL,
                `trigger_type` VARCHAR(20) NOT NULL DEFAULT 'AUTO',
                `triggered_by` VARCHAR(64) NOT NULL DEFAULT 'SYSTEM',
                `status` VARCHAR(20) NOT NULL DEFAULT 'SUCCESS',
                `started_at` DATETIME NOT NULL,
                `completed_at` DATETIME NOT NULL,
                `duration_ms` INT NOT NULL DEFAULT 0,
                `fetched_count` INT NOT NULL DEFAULT 0,
                `processed_count` INT NOT NULL DEFAULT 0,
                `error_count` INT NOT NULL DEFAULT 0,
                `total_runs` INT NOT NULL DEFAULT 1,
                `last_success_at` DATETIME NULL,
                `last_error_at` DATETIME NULL,
                `account_or_partner` VARCHAR(255) NULL,
                `summary_message` TEXT NULL,
                `error_details` LONGTEXT NULL,
                `details_json` LONGTEXT NULL,
                PRIMARY KEY (`id`),
                UNIQUE KEY `uk_process_run_logs_latest_key` (`latest_key`),
                KEY `idx_process_run_logs_entry_completed` (`entry_type`, `completed_at`),
                KEY `idx_process_run_logs_process_completed` (`process_key`, `completed_at`),
                KEY `idx_process_run_logs_status` (`status`)
            );";

        /// <summary>
        /// Creates process_run_logs on the given connection at most once per database name per
        /// process, opening the connection if needed; a null connection is ignored.
        /// </summary>
        public async Task EnsureTableExistsAsync(IDbConnection connection)
        {
            if (connection == null)
            {
                return;
            }

            // Opening here leaves the connection open for the caller afterwards, rather than
            // letting Dapper open and close it around the single statement.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // A connection with no database name caches under "default", so all such connections
            // share one entry; names differing only in case or surrounding spaces also share one
            // entry.
            var dbKey = string.IsNullOrWhiteSpace(connection.Database)
                ? "default"
                : connection.Database.Trim();

            // The check and the later insert are not atomic, so two callers can both pass here and
            // both run the statement, which IF NOT EXISTS turns into a no-op for the second.
            if (_ensuredDatabases.ContainsKey(dbKey))
            {
                return;
            }

            // The name is stored only after this succeeds, so a failed CREATE is tried again on
            // the next call instead of being remembered.
            await connection.ExecuteAsync(CreateTableSql);
            _ensuredDatabases[dbKey] = true;
        }

        /// <summary>
        /// Writes one run to the log and never throws: a null request or blank ProcessKey returns
        /// at once, and any exception from opening, creating the table or either insert is logged
        /// and swallowed, so callers get no signal that the write failed. A passed-in connection is
        /// used and left undisposed; otherwise one is created and disposed here.
        /// </summary>
        public async Task RecordRunAsync(ProcessRunLogWriteRequest request, IDbConnection? existingConnection = null)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.ProcessKey))
            {
                return;
            }

            try
            {
                // ownedConn is null when the caller supplies a connection, and using on a null
                // value disposes nothing, so only a connection created here is closed at the end
                // of the try block.
                using var ownedConn = existingConnection == null ? _dbConnectionFactory.CreateConnection() : null;
                var conn = existingConnection ?? ownedConn!;

                // A caller's connection may arrive closed; it is opened here and, not being owned,
                // stays open afterwards.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                // Makes sure the table exists in this database before either insert runs.
                await EnsureTableExistsAsync(conn);

                // Keys are stored trimmed and upper-cased, e.g. " tfn_invoice_pull" becomes
                // "TFN_INVOICE_PULL", the form GetSummaryAsync matches against its tracked list
                // and GetHistoryAsync filters on.
                var processKey = request.ProcessKey.Trim().ToUpperInvariant();
                // A blank name falls back to the default name for the normalised key, so the NOT
                // NULL name column is always filled.
                var processName = string.IsNullOrWhiteSpace(request.ProcessName)
                    ? ProcessRunKeys.GetDefaultName(processKey)
                    : request.ProcessName.Trim();
                // TriggerType and Status are upper-cased so the SQL comparisons against 'SUCCESS'
                // and the upper-cased history filters match whatever case the caller used;
                // TriggeredBy keeps its case.
                var triggerType = string.IsNullOrWhiteSpace(request.TriggerType) ? "AUTO" : request.TriggerType.Trim().ToUpperInvariant();
                var triggeredBy = string.IsNullOrWhiteSpace(request.TriggeredBy) ? "SYSTEM" : request.TriggeredBy.Trim();
                // Cut to 64 characters to fit the VARCHAR(64) column.
                if (triggeredBy.Length > 64)
                {
                    triggeredBy = triggeredBy.Substring(0, 64);
                }
                // A blank status is recorded as SUCCESS, so such a request counts as a clean run
                // unless ErrorCount is positive.
                var status = string.IsNullOrWhiteSpace(request.Status) ? "SUCCESS" : request.Status.Trim().ToUpperInvariant();
                // A missing completion time means now on the application's local clock; a missing
                // start time then equals completion, which yields a zero computed duration.
                var completedAt = request.CompletedAt == default ? DateTime.Now : request.CompletedAt;
                var startedAt = request.StartedAt == default ? completedAt : request.StartedAt;
                // A completion earlier than the start is moved up to the start, so the computed
                // span is never negative.
                if (completedAt < startedAt) completedAt = startedAt;
                // A positive DurationMs from the request wins; otherwise the span is rounded to
                // whole milliseconds, e.g. a start at 10:00:00.000 and completion at 10:00:02.4996
                // gives 2499.6, rounded to 2500.
                var durationMs = request.DurationMs > 0
                    ? request.DurationMs
                    : (int)Math.Max(0, Math.Round((completedAt - startedAt).TotalMilliseconds));
                // Negative counts are clamped to zero so the error_count > 0 checks and the
                // summary totals never see negative values.
                var fetchedCount = Math.Max(0, request.FetchedCount);
                var processedCount = Math.Max(0, request.ProcessedCount);
                var errorCount = Math.Max(0, request.ErrorCount);
                // Blank values are stored as NULL rather than as an empty string.
                var accountOrPartner = string.IsNullOrWhiteSpace(request.AccountOrPartner) ? null : request.AccountOrPartner.Trim();
                // Values over 255 characters become their first 252 characters plus "...", exactly
                // 255, the column width; a 300-character value keeps its first 252.
                if (accountOrPartner != null && accountOrPartner.Length > 255)
                {
                    accountOrPartner = accountOrPartner.Substring(0, 252) + "...";
                }

                // Only append a HISTORY row when there is meaningful work or a problem worth auditing:
                //   - errors exist, OR
                //   - the run actually processed data
                var isIssue = errorCount > 0 || !string.Equals(status, "SUCCESS", StringComparison.OrdinalIgnoreCase);
                var shouldAppendHistory = processedCount > 0 || isIssue;

                // One parameter object feeds both statements, so a run's LATEST and HISTORY rows
                // carry identical values. A null SummaryMessage is stored as an empty string;
                // blank error details and JSON become NULL. In the LATEST upsert latest_key equals
                // the process key: the first run inserts with total_runs 1, and each later run
                // hits the unique key and updates in place, adding one to total_runs, moving
                // last_success_at only on SUCCESS and last_error_at only on a non-SUCCESS status
                // or positive error count, otherwise keeping the earlier value.
                var dbParams = new
                {
                    ProcessKey = processKey,
                    ProcessName = processName,
                    TriggerType = triggerType,
                    TriggeredBy = triggeredBy,
                    Status = status,
                    StartedAt = startedAt,
                    CompletedAt = completedAt,
                    DurationMs = durationMs,
                    FetchedCount = fetchedCount,
                    ProcessedCount = processedCount,
                    ErrorCount = errorCount,
                    AccountOrPartner = accountOrPartner,
                    SummaryMessage = request.SummaryMessage ?? string.Empty,
                    ErrorDetails = string.IsNullOrWhiteSpace(request.ErrorDetails) ? null : request.ErrorDetails,
                    DetailsJson = string.IsNullOrWhiteSpace(request.DetailsJson) ? null : request.DetailsJson
                };

                // LATEST row — always refresh so API cards show the most recent run (even for runs with nothing processed).
                await conn.ExecuteAsync(@"
                    INSERT INTO `process_run_logs` (
                        `entry_type`, `latest_key`, `process_key`, `process_name`,
                        `trigger_type`, `triggered_by`, `status`,
                        `started_at`, `completed_at`, `duration_ms`,
                        `fetched_count`, `processed_count`, `error_count`,
                        `total_runs`, `last_success_at`, `last_error_at`,
                        `account_or_partner`, `summary_message`, `error_details`, `details_json`
                    ) VALUES (
                        'LATEST', @ProcessKey, @ProcessKey, @ProcessName,
                        @TriggerType, @TriggeredBy, @Status,
                        @StartedAt, @CompletedAt, @DurationMs,
                        @FetchedCount, @ProcessedCount, @ErrorCount,
                        1,
                        CASE WHEN @Status = 'SUCCESS' THEN @CompletedAt ELSE NULL END,
                        CASE WHEN @Status != 'SUCCESS' OR @ErrorCount > 0 THEN @CompletedAt ELSE NULL END,
                        @AccountOrPartner, @SummaryMessage, @ErrorDetails, @DetailsJson
                    )
                    ON DUPLICATE KEY UPDATE
                        `process_name` = VALUES(`process_name`),
                        `trigger_type` = VALUES(`trigger_type`),
                        `triggered_by` = VALUES(`triggered_by`),
                        `status` = VALUES(`status`),
                        `started_at` = VALUES(`started_at`),
                        `completed_at` = VALUES(`completed_at`),
                        `duration_ms` = VALUES(`duration_ms`),
                        `fetched_count` = VALUES(`fetched_count`),
                        `processed_count` = VALUES(`processed_count`),
                        `error_count` = VALUES(`error_count`),
                        `total_runs` = `total_runs` + 1,
                        `last_success_at` = CASE WHEN VALUES(`status`) = 'SUCCESS' THEN VALUES(`completed_at`) ELSE `last_success_at` END,
                        `last_error_at` = CASE WHEN VALUES(`status`) != 'SUCCESS' OR VALUES(`error_count`) > 0 THEN VALUES(`completed_at`) ELSE `last_error_at` END,
                        `account_or_partner` = VALUES(`account_or_partner`),
                        `summary_message` = VALUES(`summary_message`),
                        `error_details` = VALUES(`error_details`),
                        `details_json` = VALUES(`details_json`);",
                    dbParams);

                // HISTORY row — only when processed work happened or there is an issue to audit.
                if (shouldAppendHistory)
                {
                    // The NULL latest_key lets each qualifying run add a new row, with total_runs
                    // fixed at 1.
                    await conn.ExecuteAsync(@"
                        INSERT INTO `process_run_logs` (
                            `entry_type`, `latest_key`, `process_key`, `process_name`,
                            `trigger_type`, `triggered_by`, `status`,
                            `started_at`, `completed_at`, `duration_ms`,
                            `fetched_count`, `processed_count`, `error_count`,
                            `total_runs`, `last_success_at`, `last_error_at`,
                            `account_or_partner`, `summary_message`, `error_details`, `details_json`
                        ) VALUES (
                            'HISTORY', NULL, @ProcessKey, @ProcessName,
                            @TriggerType, @TriggeredBy, @Status,
                            @StartedAt, @CompletedAt, @DurationMs,
                            @FetchedCount, @ProcessedCount, @ErrorCount,
                            1,
                            CASE WHEN @Status = 'SUCCESS' THEN @CompletedAt ELSE NULL END,
                            CASE WHEN @Status != 'SUCCESS' OR @ErrorCount > 0 THEN @CompletedAt ELSE NULL END,
                            @AccountOrPartner, @SummaryMessage, @ErrorDetails, @DetailsJson
                        );",
                        dbParams);
                }
            }
            catch (Exception ex)
            {
                // Only the raw request key is logged, and the exception is not rethrown.
                _logger.LogError(ex, "Failed to write process run log for {ProcessKey}", request.ProcessKey);
            }
        }

        /// <summary>
        /// Builds the dashboard summary on one connection opened here: process settings first, then
        /// LATEST rows, then HISTORY aggregates. Settings and aggregate failures fall back to
        /// defaults, but a failure creating the table or reading LATEST rows propagates to the
        /// caller.
        /// </summary>
        public async Task<ProcessRunSummaryResponseDto> GetSummaryAsync()
        {
            var response = new ProcessRunSummaryResponseDto();

            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            await EnsureTableExistsAsync(conn);

            // Defaults kept when companyinfo cannot be read or lacks a column: every process
            // disabled and the master switch off.
            bool pullDisabled = false;
            bool dieselEnabled = false;
            bool washbayEnabled = false;
            bool loadPushEnabled = false;
            bool tfnEnabled = false;
            bool fuelU2Enabled = false;
            bool fmsEnabled = false;
            bool melnezoEnabled = false;
            bool tfflEnabled = false;
            bool bbsoftEnabled = false;
            bool rpsEnabled = false;
            bool depotflowEnabled = false;
            bool tungstenEnabled = false;

            // Default interval of 15 minutes, matching the COALESCE fallbacks in the settings
            // queries and the fallback in GetInterval.
            int dieselInterval = 15;
            int washbayInterval = 15;
            int loadPushInterval = 15;
            int tfnInterval = 15;
            int fuelU2Interval = 15;
            int fmsInterval = 15;
            int melnezoInterval = 15;
            int tfflInterval = 15;
            int bbsoftInterval = 15;
            int rpsInterval = 15;
            int depotflowInterval = 15;
            int tungstenInterval = 15;

            // Only a trimmed, case-insensitive "Y" counts as true; a missing key, NULL, "N" or any
            // other text gives false.
            static bool GetBool(IDictionary<string, object?> dict, string key)
            {
                if (dict.TryGetValue(key, out var val))
                {
                    return string.Equals(Convert.ToString(val ?? "N")?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }

            // Returns the interval in minutes, at least 1: 0 or -5 becomes 1, while a missing key,
            // NULL or a value Convert.ToInt32 cannot convert, such as "abc", gives 15.
            static int GetInterval(IDictionary<string, object?> dict, string key)
            {
                try
                {
                    if (dict.TryGetValue(key, out var val) && val != null)
                    {
                        return Math.Max(1, Convert.ToInt32(val));
                    }
                }
                catch { }
                return 15;
            }

            try
            {
                object? row = null;
                // The first query asks for the settings of every tracked process; if it fails for
                // any reason, the fallback query in the catch block is tried instead.
                try
                {
                    // LIMIT 1 reads a single settings row; an empty table leaves row null and
                    // every default in place.
                    row = await conn.QueryFirstOrDefaultAsync<object>(@"
                        SELECT
                            COALESCE(disable_all_api_pull, 'N') AS DisableAllApiPull,
                            COALESCE(st_diesel_pull_enabled, 'N') AS StDieselPullEnabled,
                            COALESCE(st_diesel_pull_interval_minutes, 15) AS StDieselPullIntervalMinutes,
                            COALESCE(st_washbay_pull_enabled, 'N') AS StWashbayPullEnabled,
                            COALESCE(st_washbay_pull_interval_minutes, 15) AS StWashbayPullIntervalMinutes,
                            COALESCE(st_load_push_enabled, 'N') AS StLoadPushEnabled,
                            COALESCE(st_load_push_interval_minutes, 15) AS StLoadPushIntervalMinutes,
                            COALESCE(tfn_pull_enabled, 'N') AS TfnPullEnabled,
                            COALESCE(tfn_pull_interval_minutes, 15) AS TfnPullIntervalMinutes,
                            COALESCE(fuelu2_pull_enabled, 'N') AS FuelU2PullEnabled,
                            COALESCE(fuelu2_pull_interval_minutes, 15) AS FuelU2PullIntervalMinutes,
                            COALESCE(fms_pull_enabled, 'N') AS FmsPullEnabled,
                            COALESCE(fms_pull_interval_minutes, 15) AS FmsPullIntervalMinutes,
                            COALESCE(melnezo_pull_enabled, 'N') AS MelnezoPullEnabled,
                            COALESCE(melnezo_pull_interval_minutes, 15) AS MelnezoPullIntervalMinutes,
                            COALESCE(tffl_pull_enabled, 'N') AS TfflPullEnabled,
                            COALESCE(tffl_pull_interval_minutes, 15) AS TfflPullIntervalMinutes,
                            COALESCE(bbsoft_pull_enabled, 'N') AS BbsoftPullEnabled,
                            COALESCE(bbsoft_pull_interval_minutes, 15) AS BbsoftPullIntervalMinutes,
                            COALESCE(rps_pull_enabled, 'N') AS RpsPullEnabled,
                            COALESCE(rps_pull_interval_minutes, 15) AS RpsPullIntervalMinutes,
                            COALESCE(depotflow_pull_enabled, 'N') AS DepotflowPullEnabled,
                            COALESCE(depotflow_pull_interval_minutes, 15) AS DepotflowPullIntervalMinutes,
                            COALESCE(tungsten_pull_enabled, 'N') AS TungstenPullEnabled,
                            COALESCE(tungsten_pull_interval_minutes, 15) AS TungstenPullIntervalMinutes
                        FROM companyinfo
                        LIMIT 1;");
                }
                catch
                {
                    // This query returns no load-push, FMS, Melnezo, TFFL, BBSoft, RPS,
                    // DepotFlow or Tungsten columns. Those processes then read as disabled with a
                    // 15-minute interval.
                    row = await conn.QueryFirstOrDefaultAsync<object>(@"
                        SELECT
                            COALESCE(disable_all_api_pull, 'N') AS DisableAllApiPull,
                            COALESCE(st_diesel_pull_enabled, 'N') AS StDieselPullEnabled,
                            COALESCE(st_diesel_pull_interval_minutes, 15) AS StDieselPullIntervalMinutes,
                            COALESCE(st_washbay_pull_enabled, 'N') AS StWashbayPullEnabled,
                            COALESCE(st_washbay_pull_interval_minutes, 15) AS StWashbayPullIntervalMinutes,
                            COALESCE(tfn_pull_enabled, 'N') AS TfnPullEnabled,
                            COALESCE(tfn_pull_interval_minutes, 15) AS TfnPullIntervalMinutes,
                            COALESCE(fuelu2_pull_enabled, 'N') AS FuelU2PullEnabled,
                            COALESCE(fuelu2_pull_interval_minutes, 15) AS FuelU2PullIntervalMinutes
                        FROM companyinfo
                        LIMIT 1;");
                }

                if (row != null)
                {
                    // For QueryFirstOrDefaultAsync<object> Dapper returns its dynamic row, which
                    // this pattern reads as a dictionary keyed by the column aliases; any other
                    // shape leaves the defaults.
                    if (row is IDictionary<string, object?> dict)
                    {
                        pullDisabled = GetBool(dict, "DisableAllApiPull");
                        dieselEnabled = GetBool(dict, "StDieselPullEnabled");
                        washbayEnabled = GetBool(dict, "StWashbayPullEnabled");
                        loadPushEnabled = GetBool(dict, "StLoadPushEnabled");
                        tfnEnabled = GetBool(dict, "TfnPullEnabled");
                        fuelU2Enabled = GetBool(dict, "FuelU2PullEnabled");
                        fmsEnabled = GetBool(dict, "FmsPullEnabled");
                        melnezoEnabled = GetBool(dict, "MelnezoPullEnabled");
                        tfflEnabled = GetBool(dict, "TfflPullEnabled");
                        bbsoftEnabled = GetBool(dict, "BbsoftPullEnabled");
                        rpsEnabled = GetBool(dict, "RpsPullEnabled");
                        depotflowEnabled = GetBool(dict, "DepotflowPullEnabled");
                        tungstenEnabled = GetBool(dict, "TungstenPullEnabled");

                        // Each interval is read on its own, so a bad value for one process resets
                        // only that process to 15.
                        dieselInterval = GetInterval(dict, "StDieselPullIntervalMinutes");
                        washbayInterval = GetInterval(dict, "StWashbayPullIntervalMinutes");
                        loadPushInterval = GetInterval(dict, "StLoadPushIntervalMinutes");
                        tfnInterval = GetInterval(dict, "TfnPullIntervalMinutes");
                        fuelU2Interval = GetInterval(dict, "FuelU2PullIntervalMinutes");
                        fmsInterval = GetInterval(dict, "FmsPullIntervalMinutes");
                        melnezoInterval = GetInterval(dict, "MelnezoPullIntervalMinutes");
                        tfflInterval = GetInterval(dict, "TfflPullIntervalMinutes");
                        bbsoftInterval = GetInterval(dict, "BbsoftPullIntervalMinutes");
                        rpsInterval = GetInterval(dict, "RpsPullIntervalMinutes");
                        depotflowInterval = GetInterval(dict, "DepotflowPullIntervalMinutes");
                        tungstenInterval = GetInterval(dict, "TungstenPullIntervalMinutes");
                    }
                }
            }
            catch
            {
                // Defaults used
            }

            // The master switch is reported on the response and on each card; it does not change
            // any card's IsEnabled value.
            response.MasterPullDisabled = pullDisabled;

            // Only LATEST rows are read, so each key contributes its most recent run with running
            // totals rather than its history.
            var rows = await conn.QueryAsync<ProcessRunLogRowDto>(@"
                SELECT
                    id AS Id,
                    entry_type AS EntryType,
                    process_key AS ProcessKey,
                    process_name AS ProcessName,
                    trigger_type AS TriggerType,
                    triggered_by AS TriggeredBy,
                    status AS Status,
                    started_at AS StartedAt,
                    completed_at AS CompletedAt,
                    duration_ms AS DurationMs,
                    fetched_count AS FetchedCount,
                    processed_count AS ProcessedCount,
                    error_count AS ErrorCount,
                    total_runs AS TotalRuns,
                    last_success_at AS LastSuccessAt,
                    last_error_at AS LastErrorAt,
                    account_or_partner AS AccountOrPartner,
                    summary_message AS SummaryMessage,
                    error_details AS ErrorDetails,
                    details_json AS DetailsJson
                FROM `process_run_logs`
                WHERE `entry_type` = 'LATEST';");

            var rowList = rows.ToList();
            // Keys are normalised again and grouped so rows differing only in case cannot make
            // ToDictionary throw; the first row of each group wins and blank keys are dropped.
            var rowDict = rowList
                .Where(r => !string.IsNullOrWhiteSpace(r.ProcessKey))
                .GroupBy(r => r.ProcessKey.Trim().ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Cards follow TrackedProcessOrder, so the response has one card per listed key in
            // that order whether or not the process has run.
            foreach (var key in TrackedProcessOrder)
            {
                var enabled = key switch
                {
                    "TALNOMEX_DIESEL_PULL" => dieselEnabled,
                    "TALNOMEX_WASHBAY_PULL" => washbayEnabled,
                    "TALNOMEX_LOAD_PUSH" => loadPushEnabled,
                    "TFN_INVOICE_PULL" => tfnEnabled,
                    "FUELU2_INVOICE_PULL" => fuelU2Enabled,
                    "FMS_INVOICE_PULL" => fmsEnabled,
                    "MELNEZO_INVOICE_PULL" => melnezoEnabled,
                    "TFFL_INVOICE_PULL" => tfflEnabled,
                    "BBSOFT_INVOICE_PULL" => bbsoftEnabled,
                    "RPS_INVOICE_PULL" => rpsEnabled,
                    "DEPOTFLOW_INVOICE_PULL" => depotflowEnabled,
                    "TUNGSTEN_INVOICE_PULL" => tungstenEnabled,
                    _ => false
                };

                // The load-push card always reports an interval of 0; every other tracked key
                // reports its configured minutes.
                var interval = key switch
                {
                    "TALNOMEX_DIESEL_PULL" => dieselInterval,
                    "TALNOMEX_WASHBAY_PULL" => washbayInterval,
                    "TALNOMEX_LOAD_PUSH" => 0,
                    "TFN_INVOICE_PULL" => tfnInterval,
                    "FUELU2_INVOICE_PULL" => fuelU2Interval,
                    "FMS_INVOICE_PULL" => fmsInterval,
                    "MELNEZO_INVOICE_PULL" => melnezoInterval,
                    "TFFL_INVOICE_PULL" => tfflInterval,
                    "BBSOFT_INVOICE_PULL" => bbsoftInterval,
                    "RPS_INVOICE_PULL" => rpsInterval,
                    "DEPOTFLOW_INVOICE_PULL" => depotflowInterval,
                    "TUNGSTEN_INVOICE_PULL" => tungstenInterval,
                    _ => 15
                };

                // A key with a LATEST row gets a card copied from it with HasRun set; a blank
                // status shows as SUCCESS and a blank stored name falls back to the key's default
                // name.
                if (rowDict.TryGetValue(key, out var log))
                {
                    response.Processes.Add(new ProcessStatusCardDto
                    {
                        ProcessKey = key,
                        ProcessName = string.IsNullOrWhiteSpace(log.ProcessName)
                            ? ProcessRunKeys.GetDefaultName(key)
                            : log.ProcessName,
                        IsEnabled = enabled,
                        IsMasterPullDisabled = pullDisabled,
                        IntervalMinutes = interval,
                        HasRun = true,
                        Status = string.IsNullOrWhiteSpace(log.Status) ? "SUCCESS" : log.Status,
                        TriggerType = log.TriggerType,
                        TriggeredBy = log.TriggeredBy,
                        StartedAt = log.StartedAt,
                        CompletedAt = log.CompletedAt,
                        DurationMs = log.DurationMs,
                        FetchedCount = log.FetchedCount,
                        ProcessedCount = log.ProcessedCount,
                        ErrorCount = log.ErrorCount,
                        TotalRuns = log.TotalRuns,
                        LastSuccessAt = log.LastSuccessAt,
                        LastErrorAt = log.LastErrorAt,
                        AccountOrPartner = log.AccountOrPartner,
                        SummaryMessage = log.SummaryMessage,
                        ErrorDetails = log.ErrorDetails,
                        DetailsJson = log.DetailsJson
                    });
                }
                else
                {
                    // A key with no LATEST row gets a NEVER_RUN placeholder that still carries its
                    // enabled flag and interval, so its settings show before the first run.
                    response.Processes.Add(new ProcessStatusCardDto
                    {
                        ProcessKey = key,
                        ProcessName = ProcessRunKeys.GetDefaultName(key),
                        IsEnabled = enabled,
                        IsMasterPullDisabled = pullDisabled,
                        IntervalMinutes = interval,
                        HasRun = false,
                        Status = "NEVER_RUN",
                        SummaryMessage = "No runs recorded yet since process logging was enabled."
                    });
                }
            }

            // Load 24-hour errors & daily processed totals
            try
            {
                // Both totals come from HISTORY rows only: Errors24h counts issue rows completed
                // within 24 hours of the database's NOW(), and ProcessedToday sums processed_count
                // for rows completed on the database's current date. RecordRunAsync writes a
                // HISTORY row for every run that processed data or had an issue, so runs with
                // nothing processed and no issue add nothing to either total.
                var stats = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT
                        COALESCE(SUM(CASE WHEN (`status` != 'SUCCESS' OR `error_count` > 0) AND `completed_at` >= DATE_SUB(NOW(), INTERVAL 24 HOUR) THEN 1 ELSE 0 END), 0) AS Errors24h,
                        COALESCE(SUM(CASE WHEN DATE(`completed_at`) = CURDATE() THEN `processed_count` ELSE 0 END), 0) AS ProcessedToday
                    FROM `process_run_logs`
                    WHERE `entry_type` = 'HISTORY';");

                if (stats != null)
                {
                    // MySQL SUM yields a decimal, so Convert.ToInt32 converts the dynamic value;
                    // COALESCE already turns an empty table into 0.
                    response.ErrorsLast24Hours = Convert.ToInt32(stats.Errors24h ?? 0);
                    response.ProcessedToday = Convert.ToInt32(stats.ProcessedToday ?? 0);
                }
            }
            catch
            {
                // Ignored
            }

            return response;
        }

        /// <summary>
        /// Returns one page of HISTORY rows, newest first, together with the total count for the
        /// same filters; LATEST rows never appear here.
        /// </summary>
        public async Task<ProcessRunHistoryResponseDto> GetHistoryAsync(ProcessRunHistoryQuery query)
        {
            // A null query is treated as an empty one: first page, 50 rows, no filters.
            query ??= new ProcessRunHistoryQuery();
            var page = query.Page < 1 ? 1 : query.Page;
            // Page size defaults to 50 when below 1 and is capped at 250, e.g. 0 gives 50 and 1000
            // gives 250.
            var pageSize = query.PageSize < 1 ? 50 : (query.PageSize > 250 ? 250 : query.PageSize);
            // Rows skipped before this page, e.g. page 3 at 20 per page skips 40.
            var offset = (page - 1) * pageSize;

            using var conn = _dbConnectionFactory.CreateConnection();
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            await EnsureTableExistsAsync(conn);

            // Every filter is a fixed SQL fragment joined with AND; caller values reach the
            // database only through the named parameters.
            var whereSql = new List<string> { "`entry_type` = 'HISTORY'" };
            var parameters = new DynamicParameters();

            // A blank or "ALL" key means no key filter; other keys are trimmed and upper-cased to
            // match how RecordRunAsync stores them.
            if (!string.IsNullOrWhiteSpace(query.ProcessKey) &&
                !string.Equals(query.ProcessKey, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                whereSql.Add("`process_key` = @ProcessKey");
                parameters.Add("ProcessKey", query.ProcessKey.Trim().ToUpperInvariant());
            }

            if (!string.IsNullOrWhiteSpace(query.Status) &&
                !string.Equals(query.Status, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                var status = query.Status.Trim().ToUpperInvariant();
                // ISSUES matches the same condition RecordRunAsync uses to mark an issue and
                // PROCESSED matches rows with processed work; any other value is an exact match on
                // the upper-cased status.
                if (status == "ISSUES")
                {
                    whereSql.Add("(`status` != 'SUCCESS' OR `error_count` > 0)");
                }
                else if (status == "PROCESSED")
                {
                    whereSql.Add("`processed_count` > 0");
                }
                else
                {
                    whereSql.Add("`status` = @Status");
                    parameters.Add("Status", status);
                }
            }

            if (!string.IsNullOrWhiteSpace(query.TriggerType) &&
                !string.Equals(query.TriggerType, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                // Matches the upper-cased trigger type that RecordRunAsync stores.
                whereSql.Add("`trigger_type` = @TriggerType");
                parameters.Add("TriggerType", query.TriggerType.Trim().ToUpperInvariant());
            }

            if (query.StartDate.HasValue)
            {
                whereSql.Add("`completed_at` >= @StartDate");
                // Only the date part of StartDate is used, so the range starts at midnight of that
                // day.
                parameters.Add("StartDate", query.StartDate.Value.Date);
            }

            if (query.EndDate.HasValue)
            {
                whereSql.Add("`completed_at` <= @EndDate");
                // The end date becomes the last tick of its day, so rows completed at any time
                // that day are included; equal start and end dates select that whole day.
                parameters.Add("EndDate", query.EndDate.Value.Date.AddDays(1).AddTicks(-1));
            }

            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                whereSql.Add(@"(`process_name` LIKE @Search
                    OR `account_or_partner` LIKE @Search
                    OR `summary_message` LIKE @Search
                    OR `error_details` LIKE @Search
                    OR `details_json` LIKE @Search
                    OR `triggered_by` LIKE @Search)");
                // The trimmed text is wrapped in % for a contains match across six text columns;
                // any % or _ the caller types still act as LIKE wildcards.
                parameters.Add("Search", $"%{query.Search.Trim()}%");
            }

            var whereClause = "WHERE " + string.Join(" AND ", whereSql);
            // Counted before Limit and Offset are added to the parameters, so the total covers
            // every matching row, not just the page.
            var total = await conn.ExecuteScalarAsync<int>(
                $"SELECT COUNT(*) FROM `process_run_logs` {whereClause};",
                parameters);

            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", offset);

            // id breaks ties between rows with the same completed_at, so the page order stays the
            // same across requests.
            var rows = await conn.QueryAsync<ProcessRunLogRowDto>($@"
                SELECT
                    id AS Id,
                    entry_type AS EntryType,
                    process_key AS ProcessKey,
                    process_name AS ProcessName,
                    trigger_type AS TriggerType,
                    triggered_by AS TriggeredBy,
                    status AS Status,
                    started_at AS StartedAt,
                    completed_at AS CompletedAt,
                    duration_ms AS DurationMs,
                    fetched_count AS FetchedCount,
                    processed_count AS ProcessedCount,
                    error_count AS ErrorCount,
                    total_runs AS TotalRuns,
                    last_success_at AS LastSuccessAt,
                    last_error_at AS LastErrorAt,
                    account_or_partner AS AccountOrPartner,
                    summary_message AS SummaryMessage,
                    error_details AS ErrorDetails,
                    details_json AS DetailsJson
                FROM `process_run_logs`
                {whereClause}
                ORDER BY `completed_at` DESC, `id` DESC
                LIMIT @Limit OFFSET @Offset;",
                parameters);

            // TotalPages rounds up, e.g. 101 rows at 50 per page gives 3, and 0 rows gives 0.
            return new ProcessRunHistoryResponseDto
            {
                Total = total,
                Page = page,
                PageSize = pageSize,
                TotalPages = (int)Math.Ceiling((double)total / pageSize),
                Items = rows.ToList()
            };
        }
    }
}
