/*
 * Pulls RPS invoice data for open diesel orders. It reads API server row 10 for the base URL and
 * the encrypted login, then loads candidate orders from RPS-linked depots. Each order goes to
 * SyncRpsOrderAsync in order-number order, and all of them share one result object. A
 * master-disabled check can end the run early; otherwise the result is returned through
 * FinalizePullRunAsync.
 */
using Dapper;
using Microsoft.Extensions.Options;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Config;
using Talnomex.Dashboard.Backend.Contracts;
using Talnomex.Dashboard.Backend.Utils;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FuelProviderPullService : IFuelProviderPullService
{
    public async Task<FuelProviderPullResultDto> PullRpsAsync(
        string? triggerType = "manual",
        string? triggeredBy = "System",
        CancellationToken cancellationToken = default)
    {
        var startedAt = DateTime.Now;
        var result = CreateResult("RPS", "RPS_INVOICE_PULL", 10);
        var warnings = new List<string>();

        using var conn = OpenConnection();
        await EnsureTablesExistAsync(conn);

        // When this returns true, the result goes back as it is and FinalizePullRunAsync is
        // skipped.
        if (await CheckMasterDisabledAsync(conn, result, triggerType, triggeredBy, startedAt))
            return result;

        try
        {
            var api = await conn.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM apiservers WHERE apino = 10 LIMIT 1;");

            // A missing row or empty apiurl passes an empty string, leaving NormalizeBaseUrl with
            // only the configured "Rps" URL or its default.
            string baseUrl = NormalizeBaseUrl(Convert.ToString(api?.apiurl ?? ""), ExternalApiUrl("Rps", "https://dieselrps.fueltronic.co.za/api/v1"));
            string loginId = DecryptSafe(Convert.ToString(api?.apikey ?? ""));
            var fallbackSupplierOfCredit = await ResolveFallbackSupplierAsync(conn, 10);

            // Keeps orders at depots with either RPS link flag that are not invoiced on both
            // flags. They must carry an rpsid or a numeric PASTELREF or CRE_INVNO, and be ordered
            // within 365 days. Cancelled orders stay only if cancelled within the last 7 days, so
            // one cancelled 8 days ago drops out.
            var opens = (await conn.QueryAsync<dynamic>(@"
                    SELECT d.*,
                           dd.RPSLink,
                           dd.RPSonlinelink,
                           dd.RPSSupplier
                    FROM dieseltrans d
                    INNER JOIN diesel_depots dd ON dd.DEPOTCODE = d.DEPOTCODE
                    WHERE (COALESCE(dd.RPSLink, 'N') = 'Y' OR COALESCE(dd.RPSonlinelink, 'N') = 'Y')
                      AND (COALESCE(d.SINVOICED, 'N') = 'N' OR COALESCE(d.INVOICED, 'N') = 'N')
                      AND (
                          COALESCE(d.CANCELORDER, 'N') != 'Y'
                          OR (d.CANCELORDER = 'Y' AND d.CANCELDATE >= @RecentCancelCutoff)
                      )
                      AND (
                          COALESCE(d.rpsid, 0) > 0
                          OR TRIM(COALESCE(d.PASTELREF, '')) REGEXP '^[0-9]+$'
                          OR TRIM(COALESCE(d.CRE_INVNO, '')) REGEXP '^[0-9]+$'
                      )
                      AND d.ORDERDATE >= @Cutoff
                    ORDER BY d.ODERNO ASC;",
                new
                {
                    RecentCancelCutoff = DateTime.Today.AddDays(-7),
                    Cutoff = DateTime.Today.AddDays(-365)
                })).ToList();

            result.OpenOrdersChecked = opens.Count;

            foreach (var row in opens)
            {
                // Stopping here still finalizes the run, with counts from the orders already
                // synced.
                if (cancellationToken.IsCancellationRequested)
                    break;

                await SyncRpsOrderAsync(
                    conn,
                    row,
                    result,
                    fallbackSupplierOfCredit,
                    loginId,
                    baseUrl,
                    triggeredBy,
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // Failures in the query or the loop are recorded in the result rather than thrown, so
            // finalization still happens.
            _logger.LogError(ex, "Unexpected error during RPS pull.");
            result.Errors.Add($"Unexpected RPS pull error: {ex.Message}");
        }

        return await FinalizePullRunAsync(conn, result, "RPS", triggerType, triggeredBy, startedAt, warnings);
    }
}
