/*
 * Runs forecourt and washbay actions against the local SQLite cache while the terminal is offline.
 * Each method opens its own connection and reads a cached JSON document. It changes the
 * deserialized model, then writes both the flag or status columns and the re-serialized JSON back,
 * so later reads see the same state either way. When enqueueOutbox is true it also queues an
 * outbox item for later replay. Passing false applies only the local change. Wash authorizations
 * add a row to local_wash_queue, which UpdateWashbayStageOfflineAsync later finds by job id or
 * order number.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data;

public partial class LocalSqliteRepository
{
    /// <summary>
    /// Clears the dispensing flag on a cached fuel order. If the order is not cached, or its JSON
    /// deserializes to null, the cache step is skipped without error, but the outbox item is still
    /// queued when enqueueOutbox is true.
    /// </summary>
    public async Task ReverseFuelOrderOfflineAsync(int orderNo, bool enqueueOutbox = true)
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();

        // 1. Update local cache immediately
        var jsonStr = await conn.ExecuteScalarAsync<string>(
            "SELECT json_data FROM local_fuel_orders WHERE order_no = @OrderNo LIMIT 1;", new { OrderNo = orderNo });
        if (!string.IsNullOrWhiteSpace(jsonStr))
        {
            var order = JsonSerializer.Deserialize<FuelOrder>(jsonStr, _jsonOpts);
            if (order != null)
            {
                // The model is changed as well as the column so that json_data agrees with
                // busy_dispense; otherwise anything reading the JSON later would still see the
                // order as dispensing.
                order.BusyDispense = "N";
                await conn.ExecuteAsync(@"
                    UPDATE local_fuel_orders
                    SET busy_dispense = 'N',
                        json_data = @Json,
                        updated_at = @Now
                    WHERE order_no = @OrderNo;", new
                {
                    OrderNo = orderNo,
                    Json = JsonSerializer.Serialize(order, _jsonOpts),
                    Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
        }

        // 2. Queue outbox
        if (enqueueOutbox)
        {
            // The outbox payload carries only the order number.
            await EnqueueOutboxItemInternalAsync(conn, "FORECOURT", "FUEL_REVERSE", orderNo, null, new { OrderNo = orderNo });
        }
    }

    public async Task<List<WashbayPendingOrder>> SearchPendingWashbayOrdersOfflineAsync(string? searchRef = null, string? vehicleReg = null)
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();

        // SQL filters only on the cancel, invoiced and busy flags and keeps the 100 highest order
        // numbers. All text matching happens afterwards in memory, so an eligible order outside
        // those 100 can never be found by this search.
        var sql = @"
            SELECT json_data
            FROM local_wash_orders
            WHERE cancel_order = 'N'
              AND cinvoiced = 'N'
              AND busy_wash = 'N'
            ORDER BY order_no DESC
            LIMIT 100;";

        var rows = await conn.QueryAsync<string>(sql);

        var trimmedSearchRef = (searchRef ?? string.Empty).Trim();
        // Strips an optional fuel/washbay prefix, VOUCHER or ORDER word and '#' only when digits
        // alone follow to the end. For example "Fuel Order # 1234" becomes "1234", while "ORDER
        // 12A" is left unchanged because the lookahead fails.
        var docketNumeric = Regex.Replace(
            trimmedSearchRef,
            @"^(?:(?:WASHBAY|FUEL|DIESEL)\s+)?(?:VOUCHER|ORDER)?\s*#?\s*(?=\d+$)",
            "",
            RegexOptions.IgnoreCase).Trim();

        // Removing spaces and hyphens from both sides lets "ABC 123-GP" match a stored "ABC123GP",
        // and the reverse.
        var regCheckRef = trimmedSearchRef.Replace(" ", "").Replace("-", "");
        var trimmedVehicleReg = (vehicleReg ?? string.Empty).Trim();
        var regCheckVeh = trimmedVehicleReg.Replace(" ", "").Replace("-", "");

        var combined = new List<WashbayPendingOrder>();

        foreach (var jsonStr in rows)
        {
            var order = JsonSerializer.Deserialize<WashbayPendingOrder>(jsonStr, _jsonOpts);
            if (order == null) continue;

            var horseNoSpaces = (order.HorseRegNo ?? string.Empty).Replace(" ", "").Replace("-", "");

            // A blank reference matches every row. Otherwise either an exact order number, the
            // digits left after the prefix strip, or a case-insensitive substring of the
            // sub-order, registration, docket, Pastel reference or external order number is
            // enough. The IsNullOrWhiteSpace guards stop Contains("") from matching everything.
            var matchesRef = string.IsNullOrWhiteSpace(trimmedSearchRef) ||
                             order.OrderNo.ToString() == trimmedSearchRef ||
                             order.OrderNo.ToString() == docketNumeric ||
                             (order.StSubOrderNo ?? string.Empty).Contains(trimmedSearchRef, StringComparison.OrdinalIgnoreCase) ||
                             (!string.IsNullOrWhiteSpace(docketNumeric) && (order.StSubOrderNo ?? string.Empty).Contains(docketNumeric, StringComparison.OrdinalIgnoreCase)) ||
                             (order.HorseRegNo ?? string.Empty).Contains(trimmedSearchRef, StringComparison.OrdinalIgnoreCase) ||
                             (!string.IsNullOrWhiteSpace(regCheckRef) && horseNoSpaces.Contains(regCheckRef, StringComparison.OrdinalIgnoreCase)) ||
                             (order.Docket ?? string.Empty).Contains(trimmedSearchRef, StringComparison.OrdinalIgnoreCase) ||
                             (order.PastelRef ?? string.Empty).Contains(trimmedSearchRef, StringComparison.OrdinalIgnoreCase) ||
                             (order.ExternalOrderNo ?? string.Empty).Contains(trimmedSearchRef, StringComparison.OrdinalIgnoreCase);

            var matchesReg = string.IsNullOrWhiteSpace(trimmedVehicleReg) ||
                             (order.HorseRegNo ?? string.Empty).Contains(trimmedVehicleReg, StringComparison.OrdinalIgnoreCase) ||
                             (!string.IsNullOrWhiteSpace(regCheckVeh) && horseNoSpaces.Contains(regCheckVeh, StringComparison.OrdinalIgnoreCase));

            if (matchesRef && matchesReg)
            {
                combined.Add(order);
            }
        }

        // Results keep the descending order-number order and are capped at 30 after filtering.
        return combined.Take(30).ToList();
    }

    /// <summary>
    /// Returns every job not marked completed, most recently updated first; rows whose JSON
    /// deserializes to null are skipped.
    /// </summary>
    public async Task<List<WashbayJob>> GetActiveWashQueueOfflineAsync()
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();

        var jsonRows = await conn.QueryAsync<string>(@"
            SELECT json_data
            FROM local_wash_queue
            WHERE completed = 'N'
            ORDER BY updated_at DESC;");

        var list = new List<WashbayJob>();
        foreach (var jsonStr in jsonRows)
        {
            var job = JsonSerializer.Deserialize<WashbayJob>(jsonStr, _jsonOpts);
            if (job != null) list.Add(job);
        }

        return list;
    }

    public async Task<WashbayJob> AuthorizeWashPerOrderOfflineAsync(AuthorizeWashOrderRequest request, bool enqueueOutbox = true)
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();

        // 1. Fetch Pending Order
        var jsonStr = await conn.ExecuteScalarAsync<string>(
            "SELECT json_data FROM local_wash_orders WHERE order_no = @OrderNo LIMIT 1;", new { OrderNo = request.OrderNo });
        // The order must already be cached; nothing is created from the request alone.
        if (string.IsNullOrWhiteSpace(jsonStr))
            throw new InvalidOperationException($"Washbay Order #{request.OrderNo} was not found in local cache.");

        var order = JsonSerializer.Deserialize<WashbayPendingOrder>(jsonStr, _jsonOpts)!;
        // Setting busy_wash to Y also removes the order from
        // SearchPendingWashbayOrdersOfflineAsync, which only returns orders with busy_wash = 'N'.
        order.BusyWash = "Y";

        // Update driver if provided
        if (!string.IsNullOrWhiteSpace(request.DriverName))
        {
            order.DriverName = request.DriverName.Trim();
        }

        // 2. Create Queue Entry
        var bayNo = request.BayNumber > 0 ? request.BayNumber : 1;
        // A bay number of zero or less falls back to bay 1. A blank attendant becomes "Bay n
        // Attendant" using that bay.
        var attendant = !string.IsNullOrWhiteSpace(request.AttendantName) ? request.AttendantName.Trim() : $"Bay {bayNo} Attendant";

        // The job id is the absolute value of the next temporary number, so it is never negative,
        // while OrderNo keeps the real order number.
        var tempOrderNo = Math.Abs(await GetNextNegativeTempOrderNoAsync(conn));
        var job = new WashbayJob
        {
            JobId = tempOrderNo,
            OrderNo = order.OrderNo,
            DocketNumber = !string.IsNullOrWhiteSpace(order.Docket) ? order.Docket : $"ORD-{order.OrderNo}",
            VehicleReg = order.HorseRegNo,
            FleetNo = order.FleetNo,
            TrailerRegNos = order.TrailerRegNos,
            SubCode = order.SubCode,
            TransporterName = order.SubName,
            IsNonOrder = false,
            WashTypeIds = order.WashTypeIds,
            ServiceTypeName = string.IsNullOrWhiteSpace(order.WashTypesSummary) ? "Truck Wash" : order.WashTypesSummary,
            Price = order.Amount,
            BayNumber = bayNo,
            Status = "AUTHORIZED",
            CreatedAt = DateTime.Now,
            AttendantName = attendant,
            DriverName = order.DriverName
        };

        // One timestamp is shared by the order update and the queue insert so both rows carry the
        // same updated_at.
        var nowStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // 3. Save local caches
        await conn.ExecuteAsync(@"
            UPDATE local_wash_orders
            SET busy_wash = 'Y', json_data = @Json, updated_at = @Now
            WHERE order_no = @OrderNo;", new
        {
            OrderNo = order.OrderNo,
            Json = JsonSerializer.Serialize(order, _jsonOpts),
            Now = nowStr
        });

        // INSERT OR REPLACE overwrites a conflicting row instead of failing, so re-authorizing the
        // same key replaces the earlier queue entry.
        await conn.ExecuteAsync(@"
            INSERT OR REPLACE INTO local_wash_queue (job_id, order_no, status, completed, json_data, updated_at)
            VALUES (@JobId, @OrderNo, 'AUTHORIZED', 'N', @Json, @Now);", new
        {
            JobId = job.JobId,
            OrderNo = job.OrderNo,
            Json = JsonSerializer.Serialize(job, _jsonOpts),
            Now = nowStr
        });

        // 4. Queue outbox
        if (enqueueOutbox)
        {
            // The original request, not the built job, is queued, keyed by the real order number.
            await EnqueueOutboxItemInternalAsync(conn, "WASHBAY", "WASH_AUTH_ORDER", order.OrderNo, null, request);
        }

        return job;
    }

    public async Task<WashbayJob> AuthorizeWashPerNonOrderOfflineAsync(AuthorizeWashNonOrderRequest request, bool enqueueOutbox = true)
    {
        // Input is validated before any connection is opened, so bad requests touch nothing.
        if (string.IsNullOrWhiteSpace(request.HorseRegNo))
            throw new InvalidOperationException("Vehicle registration number is required.");
        if (request.WashTypeIds == null || request.WashTypeIds.Count == 0)
            throw new InvalidOperationException("Please select at least one active Wash Type.");

        using var conn = await _sqliteDb.OpenConnectionAsync();

        // 1. Fetch local tariffs
        var tariffs = await GetWashTariffsAsync();
        // Tariffs are matched by id alone; ids that are not cached are dropped silently, and if
        // none match, the request is refused rather than priced as another wash type.
        var selected = tariffs.Where(t => request.WashTypeIds.Contains(t.WashTypeId)).ToList();
        if (selected.Count == 0) throw new InvalidOperationException("None of the selected Wash Types has an active tariff at this depot.");

        // 2. Compute price and debtor lookup in offline cache
        var subCode = string.IsNullOrWhiteSpace(request.SubCode) ? "999999" : request.SubCode.Trim();
        // A blank sub-code defaults to "999999". That value, or "CASH" in any case, is treated as
        // walk-in or own fleet and skips the debtor credit check below.
        var isWalkInOrOwn = subCode == "999999" || string.Equals(subCode, "CASH", StringComparison.OrdinalIgnoreCase);

        // Walk-in uses StdPrice, and account customers use DebSubPrice; either falls back to
        // EffectivePrice when not positive. For example, walk-in tariffs with StdPrice 200 and
        // StdPrice 0 (EffectivePrice 150) total 350.
        decimal totalExcl = selected.Sum(t => isWalkInOrOwn
            ? (t.StdPrice > 0 ? t.StdPrice : t.EffectivePrice)
            : (t.DebSubPrice > 0 ? t.DebSubPrice : t.EffectivePrice));

        var subName = request.SubName ?? (isWalkInOrOwn ? "Walk-In / Own Fleet" : subCode);

        if (!isWalkInOrOwn)
        {
            var debtors = await GetDebtorsAsync();
            // The cached sub-code is trimmed and compared case-insensitively. If no debtor
            // matches, there is no credit check and no pending amount is added, and the job is
            // still created.
            var debtor = debtors.FirstOrDefault(d => string.Equals(d.SubCode.Trim(), subCode, StringComparison.OrdinalIgnoreCase));
            if (debtor != null)
            {
                if (!string.IsNullOrWhiteSpace(debtor.SubName)) subName = debtor.SubName;
                var availableClient = debtor.AvailableCredit;
                var availableSupervisor = debtor.AvailableCreditWithSupervisor;

                // The limit check only runs when the debtor has a base limit, an extra limit or a
                // non-zero cached balance; a debtor with none of these is never checked.
                var hasLimit = debtor.CalculatedBaseCreditLimit > 0 || debtor.ExtraLimit > 0 || debtor.SageOnlineBalance != 0;
                // For example, with 500 available and a 600 wash, a valid supervisor PIN is
                // required. If ExtraLimit is positive the amount must also fit within the
                // supervisor figure. With ExtraLimit 0 a valid PIN alone authorizes any amount.
                if (hasLimit && totalExcl > availableClient)
                {
                    if (string.IsNullOrWhiteSpace(request.SupervisorPin))
                    {
                        throw new InvalidOperationException($"Offline Credit Check: Client limit exceeded (Available: R {availableClient:F2}, Cached Sage Bal: R {debtor.SageOnlineBalance:F2}, Required: R {totalExcl:F2}). Enter Supervisor Override Password to authorize.");
                    }
                    var isSupValid = await VerifySupportOrSupervisorPinOfflineAsync(request.SupervisorPin);
                    if (!isSupValid)
                        throw new InvalidOperationException("Invalid Supervisor Override Password.");

                    if (debtor.ExtraLimit > 0 && totalExcl > availableSupervisor)
                    {
                        throw new InvalidOperationException($"Wash amount (R {totalExcl:F2}) exceeds even the Supervisor Extra Credit Limit (Max Available: R {availableSupervisor:F2}).");
                    }
                }

                // Add to offline pending amount
                await conn.ExecuteAsync(@"UPDATE cache_debtors SET offline_pending_amount = COALESCE(offline_pending_amount, 0) + @Amt WHERE UPPER(TRIM(subcode)) = UPPER(@Sub);", new { Amt = (double)totalExcl, Sub = subCode });
            }
        }

        // 4. Create local negative job
        var tempOrderNo = await GetNextNegativeTempOrderNoAsync(conn);
        // OrderNo keeps the raw temporary value, while JobId is its absolute value. A temporary -7
        // gives job 7 and, without a docket reference, docket "OFF-WB-7".
        var jobId = Math.Abs(tempOrderNo);
        var bayNo = request.BayNumber > 0 ? request.BayNumber : 1;
        // Registration and fleet numbers are stored trimmed and upper-cased so queue entries look
        // consistent regardless of how they were typed.
        var cleanReg = request.HorseRegNo.Trim().ToUpperInvariant();
        var cleanFleet = (request.FleetNo ?? string.Empty).Trim().ToUpperInvariant();
        var svcSummary = string.Join(", ", selected.Select(s => s.WashTypeName));
        var docketRef = !string.IsNullOrWhiteSpace(request.DocketRef) ? request.DocketRef.Trim() : $"OFF-WB-{jobId}";

        var job = new WashbayJob
        {
            JobId = jobId,
            OrderNo = tempOrderNo,
            DocketNumber = docketRef,
            VehicleReg = cleanReg,
            FleetNo = cleanFleet,
            TrailerRegNos = request.TrailerRegNos ?? new(),
            SubCode = subCode,
            TransporterName = subName,
            IsNonOrder = true,
            WashTypeIds = selected.Select(s => s.WashTypeId).ToList(),
            ServiceTypeName = svcSummary,
            Price = totalExcl,
            BayNumber = bayNo,
            Status = "AUTHORIZED",
            CreatedAt = DateTime.Now,
            AttendantName = request.AttendantName ?? $"Bay {bayNo} Attendant",
            DriverName = (request.DriverName ?? string.Empty).Trim()
        };

        var nowStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        await conn.ExecuteAsync(@"
            INSERT OR REPLACE INTO local_wash_queue (job_id, order_no, status, completed, json_data, updated_at)
            VALUES (@JobId, @OrderNo, 'AUTHORIZED', 'N', @Json, @Now);", new
        {
            JobId = job.JobId,
            OrderNo = job.OrderNo,
            Json = JsonSerializer.Serialize(job, _jsonOpts),
            Now = nowStr
        });

        // 5. Queue Outbox
        if (enqueueOutbox)
        {
            // The outbox item is keyed by the temporary order number stored on the job, so replay
            // can be tied back to this queue row.
            await EnqueueOutboxItemInternalAsync(conn, "WASHBAY", "WASH_AUTH_NON_ORDER", job.OrderNo, null, request);
        }

        return job;
    }

    public async Task<WashbayJob?> UpdateWashbayStageOfflineAsync(int jobId, int orderNo, string newStatus, bool enqueueOutbox = true)
    {
        using var conn = await _sqliteDb.OpenConnectionAsync();

        // The job id only counts when positive and the order number only when non-zero, so either
        // one can find the row. Negative temporary order numbers from non-order jobs still match.
        var row = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT job_id AS JobId, order_no AS OrderNo, json_data AS JsonData
            FROM local_wash_queue
            WHERE (job_id = @JobId AND @JobId > 0) OR (order_no = @OrderNo AND @OrderNo != 0)
            LIMIT 1;", new { JobId = jobId, OrderNo = orderNo });

        // When nothing matches, null is returned and no outbox item is queued.
        if (row == null) return null;

        var job = JsonSerializer.Deserialize<WashbayJob>((string)row.JsonData, _jsonOpts)!;
        job.Status = newStatus.Trim().ToUpperInvariant();

        // The update uses the job id read from the row, not the parameter, because the caller may
        // have located the job by order number with jobId 0.
        await conn.ExecuteAsync(@"
            UPDATE local_wash_queue
            SET status = @Status, json_data = @Json, updated_at = @Now
            WHERE job_id = @JobId;", new
        {
            JobId = (int)row.JobId,
            Status = job.Status,
            Json = JsonSerializer.Serialize(job, _jsonOpts),
            Now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        });

        if (enqueueOutbox)
        {
            // The payload carries the normalized upper-case status, matching what was stored
            // locally.
            await EnqueueOutboxItemInternalAsync(conn, "WASHBAY", "WASH_STAGE", job.OrderNo, null, new { job.JobId, job.OrderNo, job.Status });
        }

        return job;
    }
}
