/*
 * Records a local order number as the reference on a partner's diesel order, and reports the
 * outcome as a success flag and message rather than by throwing. When a peer database name is set,
 * it first updates the partner's dieseltrans row directly, matching the order number and the
 * account code resolved for this company. Otherwise, or when that attempt gets no result, it sends
 * a PUT to the partner's HTTP API if both URL and key are present. Errors from either attempt
 * become a (false, message) result.
 */
using System.Data;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyOrderIntakeController : ControllerBase
{
    private async Task<(bool ok, string message)> UpdateSupplierDieselReferenceAsync(
        dynamic partner,
        string localCompanyName,
        int remoteOrderNo,
        int localOrderNo)
    {
        // Both numbers must be positive; for example, a localOrderNo of 0 returns before any
        // connection or request is made.
        if (remoteOrderNo <= 0 || localOrderNo <= 0)
            return (false, "Invalid supplier or local order number for reference update.");

        string peerDatabaseName = "";
        // The null fallbacks cover missing dynamic members, and a blank URL or key later skips the
        // HTTP attempt.
        string apiUrl = Convert.ToString(partner.api_url ?? "")?.Trim() ?? "";
        string apiKey = Convert.ToString(partner.api_key ?? "")?.Trim() ?? "";
        string partnerName = Convert.ToString(partner.partner_name ?? "Supplier") ?? "Supplier";

        if (!string.IsNullOrWhiteSpace(peerDatabaseName))
        {
            try
            {
                using var remoteConn = _dbConnectionFactory.CreateConnectionForDatabase(peerDatabaseName);
                if (remoteConn.State != ConnectionState.Open)
                    remoteConn.Open();

                string? remoteSubCode = await ResolveRemoteSubCodeOnPeerDbAsync(remoteConn, apiKey, localCompanyName);
                // A blank sub code gives 0 rows without running the UPDATE. A null CANCELORDER
                // counts as not cancelled, so only rows marked 'Y' are excluded.
                int rows = string.IsNullOrWhiteSpace(remoteSubCode)
                    ? 0
                    : await remoteConn.ExecuteAsync(
                        @"
                            UPDATE dieseltrans
                            SET stsuborderno = @LocalOrderNo
                            WHERE ODERNO = @RemoteOrderNo
                              AND TRIM(SUBCODE) = @SubCode
                              AND COALESCE(CANCELORDER, 'N') != 'Y';",
                        new { LocalOrderNo = localOrderNo, RemoteOrderNo = remoteOrderNo, SubCode = remoteSubCode });

                if (rows > 0)
                    return (true, $"Updated Supplier Order #{remoteOrderNo} reference (stsuborderno = {localOrderNo}) on {partnerName}.");

                // If no sub code was resolved, no result is returned here, so control falls
                // through to the HTTP attempt.
                if (!string.IsNullOrWhiteSpace(remoteSubCode))
                    return (false, $"Supplier Order #{remoteOrderNo} was not found for account '{remoteSubCode}' on {partnerName}.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Peer DB supplier reference update failed for remote order #{RemoteOrderNo}; checking HTTP API fallback.", remoteOrderNo);
                // When a URL exists, the exception is logged and swallowed so that the API attempt
                // below still runs.
                if (string.IsNullOrWhiteSpace(apiUrl))
                    return (false, "Supplier reference update failed: " + ex.Message);
            }
        }

        if (!string.IsNullOrWhiteSpace(apiUrl) && !string.IsNullOrWhiteSpace(apiKey))
        {
            try
            {
                // Dropping a trailing slash from the base URL keeps a single slash before the
                // fixed path.
                var refUrl = $"{apiUrl.TrimEnd('/')}/api/intercompany/v1/diesel/orders/{remoteOrderNo}/reference";
                using var reqMsg = new HttpRequestMessage(HttpMethod.Put, refUrl);
                reqMsg.Content = new StringContent(
                    JsonSerializer.Serialize(new { localOrderNo }),
                    Encoding.UTF8,
                    "application/json");
                reqMsg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                reqMsg.Headers.TryAddWithoutValidation("X-Intercompany-Token", apiKey);

                var resp = await _httpClient.SendAsync(reqMsg);
                // The body is read even on failure, so that a truncated copy of it can go into the
                // error message.
                string body = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode)
                    return (true, $"Updated Supplier Order #{remoteOrderNo} reference (stsuborderno = {localOrderNo}) via API.");
                return (false, $"Supplier API reference update returned {(int)resp.StatusCode}: {TruncateSafe(body, 160)}");
            }
            catch (Exception ex)
            {
                return (false, "Supplier API reference update error: " + ex.Message);
            }
        }

        // This is reached when no path applied, for example when no peer database name is set and
        // the URL or key is blank.
        return (false, "No reachable connection available to update supplier order reference.");
    }
}
