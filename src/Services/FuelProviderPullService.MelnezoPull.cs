/*
 * Pulls invoice data for recent open diesel orders. It opens one connection, ensures tables exist,
 * and returns early if the master check reports the pull disabled. Otherwise it reads the
 * apiservers row 5 for a link, token and account value, selects candidate dieseltrans rows, and
 * hands each one to SyncSingleFromMelneZoAsync, which shares the connection and the result object.
 * After the loop or a caught error, FinalizePullRunAsync completes the run.
 */
using System.Text.Json;
using Dapper;
using FluentFTP;
using MySqlConnector;
using Polly.Extensions.Http;
using Talnomex.Dashboard.Backend.DataAccess;
using Talnomex.Dashboard.Backend.Endpoints;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class FuelProviderPullService : IFuelProviderPullService
    {
        public async Task<FuelProviderPullResultDto> PullMelnezoAsync(
            string triggerType,
            string triggeredBy,
            CancellationToken cancellationToken)
        {
            // Local start time, passed to both the master check and the finalizer.
            var startedAt = DateTime.Now;
            var result = CreateResult("MELNEZO", "MELNEZO_INVOICE_PULL", 5);
            var processedPastelRefs = new List<string>();

            using var connection = OpenConnection();
            await EnsureTablesExistAsync(connection);

            // A disabled run returns here, so FinalizePullRunAsync is not called on this path.
            if (await CheckMasterDisabledAsync(connection, result, triggerType, triggeredBy, startedAt))
                return result;

            try
            {
                var serverRow = await connection.QueryFirstOrDefaultAsync(
                    "SELECT * FROM apiservers WHERE apino = 5 LIMIT 1;");

                // A missing server row yields empty strings for the link and token rather than
                // throwing.
                string melneZoLink =
                    Convert.ToString(serverRow?.apiurl ?? string.Empty)?.Trim() ?? string.Empty;

                // The token comes from FirstNonEmpty over the decrypted apikey and apipassword,
                // with apikey listed first.
                string melneZoToken =
                    FirstNonEmpty(
                        DecryptSafe(Convert.ToString(serverRow?.apikey ?? string.Empty)),
                        DecryptSafe(Convert.ToString(serverRow?.apipassword ?? string.Empty)));

                string primaryFuelSuppliers =
                    DecryptSafe(Convert.ToString(serverRow?.apiaccount ?? string.Empty));

                // Only a non-blank decrypted account value is added; the list goes to the
                // finalizer.
                if (!string.IsNullOrWhiteSpace(primaryFuelSuppliers))
                    processedPastelRefs.Add(primaryFuelSuppliers);

                string fallbackSupplierCode = await ResolveFallbackSupplierAsync(connection, 5);

                // A row qualifies when its depot has either online flag set to Y, at least one
                // invoice flag is not Y, it is uncancelled or cancelled within 365 days, it has a
                // non-blank PASTELREF or CRE_INVNO, and it was ordered within the last 7 days. An
                // uninvoiced order dated eight days ago is therefore skipped.
                const string sql = @"
                    SELECT d.*,
                           dd.xfuelsonlinelink,
                           dd.xfuelssuppliers,
                           dd.melnezoonlinelink,
                           dd.melnezotoken,
                           dd.melnezoenvironment
                    FROM dieseltrans d
                    INNER JOIN diesel_depots dd ON dd.DEPOTCODE = d.DEPOTCODE
                    WHERE (COALESCE(dd.melnezoonlinelink, 'N') = 'Y' OR COALESCE(dd.xfuelsonlinelink, 'N') = 'Y')
                      AND (COALESCE(d.SINVOICED, 'N') = 'N' OR COALESCE(d.INVOICED, 'N') = 'N')
                      AND (
                          COALESCE(d.CANCELORDER, 'N') != 'Y'
                          OR (d.CANCELORDER = 'Y' AND d.CANCELDATE >= @RecentCancelCutoff)
                      )
                      AND COALESCE(NULLIF(TRIM(d.PASTELREF), ''), NULLIF(TRIM(d.CRE_INVNO), '')) IS NOT NULL
                      AND d.ORDERDATE >= @Cutoff
                    ORDER BY d.ODERNO ASC;";

                var rows = (await connection.QueryAsync(sql, new
                {
                    Cutoff = DateTime.Today.AddDays(-7),
                    RecentCancelCutoff = DateTime.Today.AddDays(-365)
                })).ToList();

                // Counts every candidate row, even if cancellation later stops the loop early.
                result.OpenOrdersChecked = rows.Count;

                foreach (var row in rows)
                {
                    // Cancellation is checked only between rows; results gathered so far are still
                    // finalized.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    await SyncSingleFromMelneZoAsync(
                        connection,
                        row,
                        result,
                        fallbackSupplierCode,
                        melneZoToken,
                        melneZoLink,
                        triggeredBy,
                        cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // An exception here skips the remaining rows but still reaches finalization.
                _logger.LogError(ex, "Unexpected error during Premi Point / X-Fuels pull.");
                result.Errors.Add("Unexpected Premi Point pull error: " + ex.Message);
            }

            return await FinalizePullRunAsync(
                connection,
                result,
                "Premi Point",
                triggerType,
                triggeredBy,
                startedAt,
                processedPastelRefs);
        }
    }
}
