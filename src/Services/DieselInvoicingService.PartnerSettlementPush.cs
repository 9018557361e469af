/*
 * Pushes a finished diesel invoice settlement to the one active intercompany partner, by one of
 * two routes picked from that partner's row. With a DIRECT_DB mode and a target database, it opens
 * a connection to that database and hands the settlement to
 * CompleteIntercompanySettlementAndEmailAsync. With TOKEN_API and a URL, it posts the settlement
 * as JSON to the partner's API instead. Any other mode, or a blank target or URL, does nothing.
 * Every exception is logged and swallowed, so the caller never sees a failed push.
 */
using System;
using System.Data;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        public async Task CompleteSettlementAndPartnerPushAsync(int remoteOrderNo, int localOrderNo, decimal amount, decimal liters, decimal unitPrice, string invoiceNo, string user, IDbConnection connection)
        {
            try
            {
                // Fetch the active intercompany partner
                var partner = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<dynamic>(connection, @"
                    SELECT id, partner_name, supplier_code, client_code, connection_mode, target_database, api_url, api_key, is_active
                    FROM intercompany_partners
                    WHERE is_active = 'Y'
                    LIMIT 1;");

                // No active partner means nothing is pushed and nothing is logged.
                if (partner == null) return;

                // A null mode falls back to DIRECT_DB, and upper-casing makes "token_api" match as
                // well, but the value is not trimmed, so " token_api" matches neither branch.
                string connectionMode = Convert.ToString(partner.connection_mode ?? "DIRECT_DB").ToUpperInvariant();
                string targetDb = Convert.ToString(partner.target_database ?? "").Trim();
                string restUrl = Convert.ToString(partner.api_url ?? "").Trim();
                string authToken = Convert.ToString(partner.api_key ?? "").Trim();

                // 1. Upsert settlement using the correct database connection
                if (connectionMode == "DIRECT_DB" && !string.IsNullOrWhiteSpace(targetDb))
                {
                    // The partner connection is disposed when this branch ends, after the
                    // settlement call has finished with it.
                    using var externalConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);
                    // The partner code passed on is client_code, then supplier_code if that is
                    // null, then an empty string.
                    await CompleteIntercompanySettlementAndEmailAsync(remoteOrderNo, invoiceNo, liters, amount, unitPrice, Convert.ToString(partner.client_code ?? partner.supplier_code ?? ""), user: user, externalConn: externalConn);
                }
                else if (connectionMode == "TOKEN_API" && !string.IsNullOrWhiteSpace(restUrl))
                {
                    // 2. API Push to sister company via JSON (token payload)
                    string url = restUrl.TrimEnd('/') + "/api/intercompany/v1/diesel/invoices/sync";
                    // Member names go into the JSON unchanged, so the keys stay snake_case;
                    // local_order_no is sent as a string while remote_order_no stays a number.
                    var payload = new
                    {
                        remote_order_no = remoteOrderNo,
                        local_order_no = localOrderNo.ToString(),
                        amount = amount,
                        liters = liters,
                        unit_price = unitPrice,
                        invoice_no = invoiceNo,
                        supplier_code = Convert.ToString(partner.supplier_code ?? "")
                    };

                    string json = JsonSerializer.Serialize(payload);
                    
                    using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
                    httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    
                    // With a blank token the request is sent with no auth headers at all.
                    if (!string.IsNullOrWhiteSpace(authToken))
                    {
                        httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);
                        // The same token also goes in a custom header next to the Bearer one.
                        httpRequest.Headers.Add("X-Intercompany-Token", authToken);
                    }

                    // A 4xx or 5xx reply is raised here and logged by the catch, like transport errors.
                    using var httpResponse = await _httpClient.SendAsync(httpRequest);
                    httpResponse.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so a settlement that fails to push gets no retry and
                // the caller is not told.
                _logger.LogError(ex, "Failed to push intercompany invoice settlement to sister company for remote order #{RemoteOrderNo}", remoteOrderNo);
            }
        }
    }
}
