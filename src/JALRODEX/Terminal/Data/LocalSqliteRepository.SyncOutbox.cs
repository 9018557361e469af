/*
 * Keeps a local SQLite outbox of changes waiting to be pushed upstream and records what came back.
 * Items are enqueued as PENDING with a fresh GUID and a JSON payload. GetPendingOutboxItemsAsync
 * hands out batches oldest first. ApplySyncBatchResultsAsync matches each result to its row by
 * transaction GUID, marks it SYNCED or FAILED, and replaces temporary order and invoice numbers in
 * the local order, wash queue and wash slip tables with the live ones. RetryFailedOutboxItemsAsync
 * re-queues failures, and GetLocalSyncStatusAsync gathers counts and recent rows for a diagnostics
 * view, using the key-value store shared with the rest of the partial class.
 */
using System.Data.Common;
using Dapper;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class LocalSqliteRepository
    {
        /// <summary>
        /// One static options instance is reused for every serialization. Output is compact.
        /// Case-insensitive matching only affects deserialization, so it has no effect on the
        /// Serialize call below.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions _jsonOpts = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };

        /// <summary>
        /// Uses the caller's open connection instead of opening its own, and leaves it open. The
        /// payload can be any object, because it is stored as serialized JSON text.
        /// </summary>
        private async Task<SyncOutboxItemDto> EnqueueOutboxItemInternalAsync(DbConnection conn, string module, string operationType, int? tempOrderNo, string tempInvoiceNo, object payload)
        {
            // The "N" format gives 32 hex digits with no hyphens. CreatedAt is local time stored
            // as text, so rows sort correctly as strings. Status and attempt count are also
            // written as literals in the SQL.
            var dto = new SyncOutboxItemDto
            {
                TransactionGuid = Guid.NewGuid().ToString("N"),
                DepotCode = _cloudSettings.DepotCode,
                Module = module,
                OperationType = operationType,
                TempOrderNo = tempOrderNo,
                TempInvoiceNo = tempInvoiceNo,
                PayloadJson = System.Text.Json.JsonSerializer.Serialize(payload, _jsonOpts),
                Status = "PENDING",
                AttemptCount = 0,
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            // The insert and last_insert_rowid() run as one command on the same connection, so the
            // scalar returned is the id SQLite assigned to the row just inserted.
            var id = await conn.ExecuteScalarAsync<long>(@"
            INSERT INTO sync_outbox_queue (
                transaction_guid, depotcode, module, operation_type,
                temp_order_no, temp_invoice_no, payload_json, status, attempt_count, created_at
            ) VALUES (
                @TransactionGuid, @DepotCode, @Module, @OperationType,
                @TempOrderNo, @TempInvoiceNo, @PayloadJson, 'PENDING', 0, @CreatedAt
            );
            SELECT last_insert_rowid();", dto);

            // The id is copied back so the caller gets the record exactly as stored.
            dto.Id = id;
            return dto;
        }

        #region -------- MOTHERSHIP OUTBOX QUERIES --------

        /// <summary>
        /// Returns PENDING rows and FAILED rows with fewer than five attempts. For example, a row
        /// that has failed four times (attempt_count 4) is sent again. After its fifth failure
        /// (count 5) it is skipped until RetryFailedOutboxItemsAsync resets it. Ordering by id
        /// sends the oldest first, LIMIT caps the batch, and the aliases map snake_case columns to
        /// DTO properties.
        /// </summary>
        public async Task<List<SyncOutboxItemDto>> GetPendingOutboxItemsAsync(int maxBatchSize = 50)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            var rows = await conn.QueryAsync<SyncOutboxItemDto>(@"
            SELECT 
                id AS Id,
                transaction_guid AS TransactionGuid,
                depotcode AS DepotCode,
                module AS Module,
                operation_type AS OperationType,
                temp_order_no AS TempOrderNo,
                temp_invoice_no AS TempInvoiceNo,
                live_order_no AS LiveOrderNo,
                live_invoice_no AS LiveInvoiceNo,
                payload_json AS PayloadJson,
                status AS Status,
                attempt_count AS AttemptCount,
                last_error AS LastError,
                created_at AS CreatedAt,
                synced_at AS SyncedAt
            FROM sync_outbox_queue
            WHERE status = 'PENDING' OR (status = 'FAILED' AND attempt_count < 5)
            ORDER BY id ASC
            LIMIT @Limit;", new { Limit = maxBatchSize });

            return rows.ToList();
        }

        /// <summary>
        /// Wraps a bare result list in a response object so both overloads share one path.
        /// </summary>
        public Task ApplySyncBatchResultsAsync(List<SyncItemResultDto> results)
            => ApplySyncBatchResultsAsync(new SyncOutboxBatchResponse { Results = results });

        /// <summary>
        /// All updates for the batch run inside one transaction. If a statement throws before
        /// CommitAsync, the transaction is disposed uncommitted and none of the batch's row changes
        /// are kept.
        /// </summary>
        public async Task ApplySyncBatchResultsAsync(SyncOutboxBatchResponse batchResponse)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            using var tx = await conn.BeginTransactionAsync();

            // One timestamp is shared by every row in the batch and by the last_push_at key.
            string nowStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // A result whose GUID matches no outbox row updates nothing and raises no error.
            foreach (var res in batchResponse.Results)
            {
                if (res.Success)
                {
                    // Mark row as SYNCED
                    await conn.ExecuteAsync(@"
                    UPDATE sync_outbox_queue
                    SET status = 'SYNCED',
                        live_order_no = @LiveOrderNo,
                        live_invoice_no = @LiveInvoiceNo,
                        last_error = @Msg,
                        synced_at = @Now
                    WHERE transaction_guid = @Guid;",
                        new { Guid = res.TransactionGuid, LiveOrderNo = res.LiveOrderNo, LiveInvoiceNo = res.LiveInvoiceNo, Msg = res.Message, Now = nowStr }, tx);

                    // If there was a temp order number, update the local orders to their live order numbers
                    if (res.TempOrderNo.HasValue && res.LiveOrderNo.HasValue)
                    {
                        // The same temporary number is applied to both the fuel and wash order
                        // tables, matched on order_no. COALESCE keeps any live invoice number
                        // already stored when the result has none.
                        await conn.ExecuteAsync(@"
                        UPDATE local_fuel_orders
                        SET live_order_no = @LiveNo,
                            live_invoice_no = COALESCE(@LiveInv, live_invoice_no)
                        WHERE order_no = @TempNo;",
                            new { TempNo = res.TempOrderNo.Value, LiveNo = res.LiveOrderNo.Value, LiveInv = res.LiveInvoiceNo }, tx);

                        await conn.ExecuteAsync(@"
                        UPDATE local_wash_orders
                        SET live_order_no = @LiveNo,
                            live_invoice_no = COALESCE(@LiveInv, live_invoice_no)
                        WHERE order_no = @TempNo;",
                            new { TempNo = res.TempOrderNo.Value, LiveNo = res.LiveOrderNo.Value, LiveInv = res.LiveInvoiceNo }, tx);

                        // The wash queue row receives only the live invoice number, not a live
                        // order number.
                        await conn.ExecuteAsync(@"
                        UPDATE local_wash_queue
                        SET live_invoice_no = COALESCE(@LiveInv, live_invoice_no)
                        WHERE order_no = @TempNo;",
                            new { TempNo = res.TempOrderNo.Value, LiveInv = res.LiveInvoiceNo }, tx);
                    }

                    // Both numbers must be non-blank. json_set rewrites InvoiceNo inside
                    // summary_json so the stored summary agrees with the invoice_no column.
                    if (!string.IsNullOrWhiteSpace(res.TempInvoiceNo) && !string.IsNullOrWhiteSpace(res.LiveInvoiceNo))
                    {
                        await conn.ExecuteAsync(@"
                        UPDATE local_completed_wash_slips
                        SET invoice_no = @LiveInv, summary_json = json_set(summary_json, '$.InvoiceNo', @LiveInv)
                        WHERE invoice_no = @TempInv;",
                            new { TempInv = res.TempInvoiceNo, LiveInv = res.LiveInvoiceNo }, tx);
                    }
                }
                else
                {
                    // Each failure increments attempt_count and stores the message. Once the count
                    // reaches 5, GetPendingOutboxItemsAsync stops picking the row.
                    await conn.ExecuteAsync(@"
                    UPDATE sync_outbox_queue
                    SET status = 'FAILED',
                        attempt_count = attempt_count + 1,
                        last_error = @Err
                    WHERE transaction_guid = @Guid;",
                        new { Guid = res.TransactionGuid, Err = res.Message }, tx);
                }
            }

            // The push time is recorded even when every result in the batch failed.
            await SetKvAsync(conn, "last_push_at", nowStr);
            await tx.CommitAsync();
        }

        /// <summary>
        /// Resets every FAILED row regardless of how many attempts it has, including rows past the
        /// five-attempt limit. Clearing attempt_count gives each row a fresh five tries. The return
        /// value is the number of rows changed.
        /// </summary>
        public async Task<int> RetryFailedOutboxItemsAsync()
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();
            var count = await conn.ExecuteAsync(@"
            UPDATE sync_outbox_queue
            SET status = 'PENDING', attempt_count = 0, last_error = NULL
            WHERE status = 'FAILED';");

            return count;
        }

        #endregion

        #region -------- DIAGNOSTICS DASHBOARD QUERIES --------

        /// <summary>
        /// Uses default settings and assumes the cloud is online, no sync is running and the master
        /// fuel source is online. Passing a null message makes the stored last_sync_message value
        /// be used.
        /// </summary>
        public Task<LocalSyncStatusDto> GetLocalSyncStatusAsync()
            => GetLocalSyncStatusAsync(new AppsServerSyncSettings(), true, false, true, null);

        public async Task<LocalSyncStatusDto> GetLocalSyncStatusAsync(
            AppsServerSyncSettings syncSettings,
            bool cloudOnline,
            bool isSyncing,
            bool mfOnline,
            string? lastSyncMessage)
        {
            using var conn = await _sqliteDb.OpenConnectionAsync();

            // Each outbox status is counted with a separate query on the same connection.
            int pendingCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM sync_outbox_queue WHERE status = 'PENDING';");
            int failedCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM sync_outbox_queue WHERE status = 'FAILED';");
            int syncedCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM sync_outbox_queue WHERE status = 'SYNCED';");

            int debtorsCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM cache_debtors;");
            // Only orders that are neither invoiced nor cancelled are counted. The fuel table's
            // flag column is invoiced, while the wash table's is cinvoiced.
            int fuelOrdersCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM local_fuel_orders WHERE invoiced = 'N' AND cancel_order = 'N';");
            int washOrdersCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM local_wash_orders WHERE cinvoiced = 'N' AND cancel_order = 'N';");

            // Returns up to 25 unfinished rows, newest first. payload_json is not selected, so
            // PayloadJson keeps its default value on these rows.
            var pendingItemsRows = await conn.QueryAsync<SyncOutboxItemDto>(@"
            SELECT 
                id AS Id, transaction_guid AS TransactionGuid, depotcode AS DepotCode,
                module AS Module, operation_type AS OperationType,
                temp_order_no AS TempOrderNo, temp_invoice_no AS TempInvoiceNo,
                live_order_no AS LiveOrderNo, live_invoice_no AS LiveInvoiceNo,
                status AS Status, attempt_count AS AttemptCount, last_error AS LastError,
                created_at AS CreatedAt, synced_at AS SyncedAt
            FROM sync_outbox_queue
            WHERE status IN ('PENDING', 'FAILED')
            ORDER BY id DESC
            LIMIT 25;");

            // Returns up to 25 of the most recently synced rows, newest first, also without the
            // payload.
            var recentSyncedRows = await conn.QueryAsync<SyncOutboxItemDto>(@"
            SELECT 
                id AS Id, transaction_guid AS TransactionGuid, depotcode AS DepotCode,
                module AS Module, operation_type AS OperationType,
                temp_order_no AS TempOrderNo, temp_invoice_no AS TempInvoiceNo,
                live_order_no AS LiveOrderNo, live_invoice_no AS LiveInvoiceNo,
                status AS Status, attempt_count AS AttemptCount, last_error AS LastError,
                created_at AS CreatedAt, synced_at AS SyncedAt
            FROM sync_outbox_queue
            WHERE status = 'SYNCED'
            ORDER BY id DESC
            LIMIT 25;");

            // CompanyDatabase falls back to _cloudSettings.DatabaseName when the setting is blank.
            // CloudOnline is forced to false while SimulateOfflineMode is on. LastSyncMessage
            // prefers the argument and reads the stored key only when the argument is null.
            return new LocalSyncStatusDto
            {
                DeploymentMode = syncSettings.DeploymentMode,
                AppsServerUrl = syncSettings.AppsServerUrl,
                CompanyDatabase = !string.IsNullOrWhiteSpace(syncSettings.CompanyDatabase) ? syncSettings.CompanyDatabase : _cloudSettings.DatabaseName,
                CloudOnline = cloudOnline && !syncSettings.SimulateOfflineMode,
                SimulateOfflineMode = syncSettings.SimulateOfflineMode,
                IsSyncing = isSyncing,
                MasterFuelOnline = mfOnline,
                PendingOutboxCount = pendingCount,
                FailedOutboxCount = failedCount,
                SyncedTotalCount = syncedCount,
                LastSnapshotAt = await GetKvAsync<string>(conn, "last_snapshot_at"),
                LastPushAt = await GetKvAsync<string>(conn, "last_push_at"),
                LastSyncMessage = lastSyncMessage ?? await GetKvAsync<string>(conn, "last_sync_message"),
                CachedDebtorsCount = debtorsCount,
                CachedPendingFuelOrdersCount = fuelOrdersCount,
                CachedPendingWashOrdersCount = washOrdersCount,
                PendingItems = pendingItemsRows.ToList(),
                RecentSyncedItems = recentSyncedRows.ToList()
            };
        }

        #endregion
    }
}
