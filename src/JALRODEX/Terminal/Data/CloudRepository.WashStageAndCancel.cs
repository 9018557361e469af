/*
 * Performs two washbay operations on the MySQL database through Dapper: setting a job's wash
 * status, and cancelling an active authorization. Each method opens its own connection and ensures
 * the washbayauthorized schema before querying. A cancel finds the active authorization, clears
 * the busy flag on the matching washbaytrans order (also recording the cancellation for non-order
 * washes), then deletes the authorization row.
 */
using Dapper;
using MySqlConnector;

namespace JALRODEX.Terminal.Data;

public partial class CloudRepository
{
    public async Task UpdateWashbayStageAsync(int jobId, int orderNo, string newStatus)
    {
        using var conn = CreateConnection();
        await EnsureWashbayAuthorizedSchemaAsync(conn);
        // The OR can update several rows: the row with that id plus every incomplete row with that
        // order number. The status is trimmed and upper-cased, so " washing " becomes "WASHING".
        await conn.ExecuteAsync(@"
            UPDATE washbayauthorized
            SET washstatus = @Status
            WHERE id = @JobId OR (washorder = @OrderNo AND completed = 'N');", new { Status = newStatus.Trim().ToUpperInvariant(), JobId = jobId, OrderNo = orderNo });
    }

    public async Task CancelWashAuthorizationAsync(Core.Models.CancelWashAuthRequest request)
    {
        using var conn = CreateConnection();
        await EnsureWashbayAuthorizedSchemaAsync(conn);

        // The order number is used only when no row at all has the given id, and completed rows
        // never match.
        var authRow = await conn.QueryFirstOrDefaultAsync<dynamic>(
            @"SELECT id, washorder, is_non_order, completed
              FROM washbayauthorized
              WHERE (id = @JobId
                     OR (washorder = @OrderNo
                         AND NOT EXISTS (SELECT 1 FROM washbayauthorized w2 WHERE w2.id = @JobId)))
                AND completed = 'N'
              LIMIT 1;",
            new { request.JobId, request.OrderNo });

        if (authRow is null)
        {
            throw new InvalidOperationException("Active washbay authorization not found or already completed.");
        }

        int orderNo = (int)authRow.washorder;
        bool isNonOrder = string.Equals((string)authRow.is_non_order, "Y", StringComparison.OrdinalIgnoreCase);

        if (isNonOrder)
        {
            // CANCELBY is cut to 10 characters and defaults to "WASHBAY" when no attendant name is
            // given.
            await conn.ExecuteAsync(@"
                UPDATE washbaytrans
                SET busywash = 'N',
                    CANCELORDER = 'Y',
                    CANCELDATETIME = NOW(),
                    CANCELBY = @By
                WHERE ORDERNO = @OrderNo;",
                new { By = (request.AttendantName ?? "WASHBAY").Length <= 10 ? (request.AttendantName ?? "WASHBAY") : request.AttendantName.Substring(0, 10), OrderNo = orderNo });
        }
        else
        {
            await conn.ExecuteAsync(@"
                UPDATE washbaytrans
                SET busywash = 'N'
                WHERE ORDERNO = @OrderNo;",
                new { OrderNo = orderNo });
        }

        // The authorization row is deleted last, by the id found above, after washbaytrans has
        // been updated.
        await conn.ExecuteAsync("DELETE FROM washbayauthorized WHERE id = @Id;", new { Id = (int)authRow.id });
    }
}
