/*
 * Pushes a local intercompany load's loaded/offloaded status onto the partner's linked load. It
 * reads the local load and its contract to pick a debtor code and find the partner. It then either
 * calls the partner's HTTP status endpoint (token API mode) or checks a token against the
 * partner's own database and updates that database's loadcons row directly. Every failure path,
 * including exceptions, ends in false rather than throwing.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Logging;
using Polly;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Manages intercompany load synchronization with external clients.
/// </summary>
public partial class IntercompanyLoadService : IIntercompanyLoadService
{
    /// <summary>
    /// Returns false for a non-positive id, a missing or non-intercompany load, no linked load, no
    /// partner, a failed request or token check, or any exception.
    /// </summary>
    public async Task<bool> SyncClientLoadStatusAsync(int localLoadConNo, bool isLoaded, bool isOffloaded, DateTime? offloadedDate = null)
    {
        if (localLoadConNo <= 0) return false;

        try
        {
            using var localConn = _dbConnectionFactory.CreateConnection();
            var localLoad = await localConn.QueryFirstOrDefaultAsync(@"
                    SELECT l.LOADCONNO, l.CONTRACTNO, l.DEBCODE, l.CLIENTLC, l.LINKEDLOADCON,
                           c.DEBCODE AS ContractDebCode
                    FROM loadcons l
                    LEFT JOIN contracts c ON c.CONTRACTNO = l.CONTRACTNO
                    WHERE l.LOADCONNO = @LoadConNo
                    LIMIT 1;",
                new { LoadConNo = localLoadConNo });

            if (localLoad == null) return false;

            // CLIENTLC is trimmed and uppercased, so " y " qualifies, while null becomes empty and
            // is rejected.
            string intercompany = Convert.ToString(localLoad.CLIENTLC ?? "").Trim().ToUpperInvariant();

            // We only sync if it's explicitly marked as intercompany
            if (intercompany != "Y") return false;

            int linkedLoadCon = 0;
            try
            {
                // A LINKEDLOADCON that cannot convert to int is swallowed here, leaving 0, which
                // the next check rejects.
                linkedLoadCon = Convert.ToInt32(localLoad.LINKEDLOADCON ?? 0);
            }
            catch { }

            if (linkedLoadCon <= 0) return false;

            string debCodeFromLinkedLoad = Convert.ToString(localLoad.DEBCODE ?? "").Trim();
            string debCodeFromContract = Convert.ToString(localLoad.ContractDebCode ?? "").Trim();
            // The load's own DEBCODE wins, and the contract's debtor code is used only when it is
            // blank. For example, a blank load code and a contract code "C1" resolve to "C1".
            string resolvedDebCode = !string.IsNullOrWhiteSpace(debCodeFromLinkedLoad)
                ? debCodeFromLinkedLoad
                : debCodeFromContract;
            var partner = await ResolvePartnerForClientAsync(localConn, resolvedDebCode);
            if (partner == null) return false;

            if (IsTokenApiMode(partner))
            {
                // Trimming the trailing slash keeps a base URL ending in "/" from producing a
                // double slash. The path carries the partner's load number, not the local one.
                string baseUrl = (partner.ApiUrl ?? "").TrimEnd('/');
                string endpoint = $"{baseUrl}/api/intercompany/v1/loads/{linkedLoadCon}/status";
                var body = JsonSerializer.Serialize(new ExternalLoadStatusUpdateRequestDto
                {
                    Loaded = isLoaded,
                    Offloaded = isOffloaded,
                    OffloadedDate = offloadedDate
                });

                using var req = new HttpRequestMessage(HttpMethod.Put, endpoint);
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                // With a blank key the request is sent with no auth headers at all.
                if (!string.IsNullOrWhiteSpace(partner.ApiKey))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", partner.ApiKey.Trim());
                    req.Headers.Add("X-Intercompany-Token", partner.ApiKey.Trim());
                }
                var res = await _httpClient.SendAsync(req);
                // Only the status code decides the result, and the response body is not read.
                return res.IsSuccessStatusCode;
            }

            string targetDb = (partner.TargetDatabase ?? "").Trim();
            if (string.IsNullOrWhiteSpace(targetDb)) return false;

            using var clientConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);

            // The token is checked against the target database before any write, so a rejected
            // token leaves the partner's data untouched.
            var (ok, tokenMsg, _) = await ValidateTargetDatabaseTokenAsync(clientConn, partner.ApiKey, targetDb, "loads", partner);
            if (!ok)
            {
                _logger.LogWarning("Status sync blocked for loadcon #{LoadConNo} on database '{TargetDb}': {Message}", localLoadConNo, targetDb, tokenMsg);
                return false;
            }

            // Offloaded takes precedence and also marks the load as loaded. COALESCE keeps any
            // offload date already stored, and today's date is used when none is passed.
            if (isOffloaded)
            {
                await clientConn.ExecuteAsync(@"
                            UPDATE loadcons
                            SET OFFLOADED = 'Y',
                                LOADED = 'Y',
                                OFFLOADEDDATE = COALESCE(OFFLOADEDDATE, @OffloadedDate)
                            WHERE LOADCONNO = @ClientLoadConNo;",
                    new { ClientLoadConNo = linkedLoadCon, OffloadedDate = offloadedDate ?? DateTime.Today });
            }
            else if (isLoaded)
            {
                // The filter skips rows already marked 'Y'.
                await clientConn.ExecuteAsync(@"
                            UPDATE loadcons
                            SET LOADED = 'Y'
                            WHERE LOADCONNO = @ClientLoadConNo AND (LOADED IS NULL OR LOADED != 'Y');",
                    new { ClientLoadConNo = linkedLoadCon });
            }

            // Also reached when both flags are false, in which case nothing was written.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to sync status to linked client load for local load #{LocalLoadNo}", localLoadConNo);
            return false;
        }
    }
}
