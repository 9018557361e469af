/*
 * Pulls Depot Flow invoice status for recent open diesel orders. Connection settings come from
 * apiservers row 12. The matching orders go one by one, with the decrypted key, base URL and
 * fallback supplier, to SyncDepotFlowOrderStatusInternalAsync, which writes into the shared
 * result. One connection serves every step, and FinalizePullRunAsync ends the run with the start
 * time and the secrets to wipe.
 */
using System.Net.Http;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FuelProviderPullService : IFuelProviderPullService
{
    public async Task<FuelProviderPullResultDto> PullDepotFlowAsync(
        string triggerType,
        string triggeredBy,
        CancellationToken cancellationToken = default
    )
    {
        var startedAt = DateTime.Now;
        var result = CreateResult("DEPOTFLOW", "DEPOTFLOW_INVOICE_PULL", 12);
        // Only the decrypted account number is added to this wipe list; the API key is not.
        var passwordsToWipe = new List<string>();
        using var connection = OpenConnection();

        try
        {
            await EnsureTablesExistAsync(connection);

            if (
                await CheckMasterDisabledAsync(
                    connection,
                    result,
                    triggerType,
                    triggeredBy,
                    startedAt
                )
            )
            {
                // This early return skips FinalizePullRunAsync, so the wipe list, still empty
                // here, is never passed on.
                return result;
            }

            var api = await connection.QueryFirstOrDefaultAsync(
                "SELECT * FROM apiservers WHERE apino = 12 LIMIT 1;"
            );

            // The ?? "" turns a missing row or null column into an empty string before conversion.
            string depotFlowLink = NormalizeBaseUrl(
                Convert.ToString(api?.apiurl ?? ""),
                ExternalApiUrl("DepotFlow", "https://api.depotflow.co.za")
            );
            string depotFlowApiKey = DecryptSafe(
                Convert.ToString(api?.apikey ?? "")
            );
            string depotFlowAccountNumber = DecryptSafe(
                Convert.ToString(api?.apiaccount ?? "")
            );

            if (!string.IsNullOrWhiteSpace(depotFlowAccountNumber))
            {
                passwordsToWipe.Add(depotFlowAccountNumber);
            }

            string autoFallbackSupplierCode = await ResolveFallbackSupplierAsync(connection, 12);

            // An order qualifies when its depot has either Depot Flow flag set to Y, SINVOICED or
            // INVOICED is still N (null counts as N), CRE_INVNO or PASTELREF is non-blank, and
            // ORDERDATE falls within 365 days. A cancelled order stays in for seven days: one
            // cancelled three days ago is checked, one cancelled ten days ago is not.
            var orders = (
                await connection.QueryAsync<dynamic>(
                    @"
                    SELECT d.*,
                           dd.depotflowLink,
                           dd.depotflowonlinelink,
                           dd.depotflowSupplier,
                           dd.depotflowAPIKey
                    FROM dieseltrans d
                    INNER JOIN diesel_depots dd ON dd.DEPOTCODE = d.DEPOTCODE
                    WHERE (COALESCE(dd.depotflowLink, 'N') = 'Y' OR COALESCE(dd.depotflowonlinelink, 'N') = 'Y')
                      AND (COALESCE(d.SINVOICED, 'N') = 'N' OR COALESCE(d.INVOICED, 'N') = 'N')
                      AND (
                          COALESCE(d.CANCELORDER, 'N') != 'Y'
                          OR (d.CANCELORDER = 'Y' AND d.CANCELDATE >= @RecentCancelCutoff)
                      )
                      AND COALESCE(NULLIF(TRIM(d.CRE_INVNO), ''), NULLIF(TRIM(d.PASTELREF), '')) IS NOT NULL
                      AND d.ORDERDATE >= @Cutoff
                    ORDER BY d.ODERNO ASC;",
                    new
                    {
                        RecentCancelCutoff = DateTime.Today.AddDays(-7),
                        Cutoff = DateTime.Today.AddDays(-365),
                    }
                )
            ).ToList();

            result.OpenOrdersChecked = orders.Count;

            foreach (var order in orders)
            {
                // Cancellation is checked only between orders, and the break still reaches
                // FinalizePullRunAsync with the results gathered so far.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                await SyncDepotFlowOrderStatusInternalAsync(
                    connection,
                    order,
                    result,
                    triggeredBy,
                    depotFlowApiKey,
                    autoFallbackSupplierCode,
                    depotFlowLink,
                    cancellationToken
                );
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during Depot Flow pull.");
            // A failure, even inside the loop, stops the remaining orders but is recorded rather
            // than rethrown, so finalization still runs.
            result.Errors.Add($"Unexpected Depot Flow pull error: {ex.Message}");
        }

        return await FinalizePullRunAsync(
            connection,
            result,
            "Depot Flow",
            triggerType,
            triggeredBy,
            startedAt,
            passwordsToWipe
        );
    }
}
