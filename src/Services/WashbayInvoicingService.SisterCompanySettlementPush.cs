/*
 * Pushes a washbay invoice settlement to one sister company, taken from a single active row of
 * intercompany_partners. The partner's connection mode picks the route. DIRECT_DB opens a
 * connection to the partner's database and hands the settlement to
 * CompleteIntercompanySettlementAndEmailAsync. TOKEN_API posts JSON to the partner's HTTP
 * endpoint. Exceptions are caught and logged, so a failed push never reaches the caller.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using System;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class WashbayInvoicingService : IWashbayInvoicingService
    {
        /// <summary>
        /// Does nothing when no partner is active, the mode is neither route, or that route's
        /// database name or URL is blank.
        /// </summary>
        private async Task PushSettlementToSisterCompanyAsync(int remoteOrderNo, string invoiceNo, decimal amount, int localOrderNo, string user)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var partner = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT id, partner_name, supplier_code, client_code, connection_mode, target_database, api_url, api_key, is_active
                    FROM intercompany_partners
                    WHERE is_active = 'Y'
                    LIMIT 1;");

                if (partner == null)
                {
                    return; // No active partner, do nothing
                }

                // A null mode falls back to DIRECT_DB, and uppercasing lets "token_api" match
                // TOKEN_API.
                string mode = Convert.ToString(partner.connection_mode ?? "DIRECT_DB").ToUpperInvariant();
                string targetDb = Convert.ToString(partner.target_database ?? "").Trim();
                string apiUrl = Convert.ToString(partner.api_url ?? "").Trim();
                string apiKey = Convert.ToString(partner.api_key ?? "").Trim();

                if (mode == "DIRECT_DB" && !string.IsNullOrWhiteSpace(targetDb))
                {
                    using var sisterConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);
                    // Uses the client code, then the supplier code, then INTERCOMPANY when both
                    // are null; an empty string is not skipped.
                    await CompleteIntercompanySettlementAndEmailAsync(
                        remoteOrderNo,
                        invoiceNo,
                        amount,
                        Convert.ToString(partner.client_code ?? partner.supplier_code ?? "INTERCOMPANY"),
                        user: user,
                        externalConn: sisterConn
                    );
                }
                else if (mode == "TOKEN_API" && !string.IsNullOrWhiteSpace(apiUrl))
                {
                    // Trailing slashes are removed first, so "base/" and "base" both become
                    // "base/api/intercompany/v1/washbays/invoices/sync".
                    string targetUrl = apiUrl.TrimEnd('/') + "/api/intercompany/v1/washbays/invoices/sync";

                    // On this route the local order number is sent as InvoiceNo and invoiceNo as
                    // SourceSyncId, unlike the direct-database call.
                    var payload = new
                    {
                        RemoteOrderNo = remoteOrderNo,
                        InvoiceNo = localOrderNo.ToString(),
                        TotalAmount = amount,
                        SourceSyncId = invoiceNo,
                        ClientCode = Convert.ToString(partner.supplier_code ?? "")
                    };

                    string jsonPayload = JsonSerializer.Serialize(payload);
                    using var req = new HttpRequestMessage(HttpMethod.Post, targetUrl);
                    req.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                    // With a blank key the request is sent without either header.
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                        req.Headers.Add("X-Intercompany-Token", apiKey);
                    }

                    using var response = await _httpClient.SendAsync(req);
                    // A rejection is only logged with its status code and is not retried.
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogError("Sister company rejected intercompany washbay settlement for remote order #{RemoteOrderNo} with status {StatusCode}", remoteOrderNo, (int)response.StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to push intercompany washbay settlement to sister company for remote order #{RemoteOrderNo}", remoteOrderNo);
            }
        }
    }
}
