/*
 * Looks up the open contracts of a client that is set up as an intercompany partner. The result is
 * a status object whose Message explains every outcome. The partner record chooses the route: in
 * token API mode the contracts come over HTTP from the partner's endpoint. Otherwise a connection
 * to the partner's target database is opened, its token is validated, and the contracts are
 * queried directly. Failures are logged and reported through Message instead of being thrown.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models.Security;
using Talnomex.Dashboard.Backend.Models.Intercompany;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class IntercompanyLoadService : IIntercompanyLoadService
    {
        public async Task<IntercompanyClientStatusDto> GetClientContractsAsync(string debCode)
        {
            // A null debCode becomes an empty DebCode. IsLinked stays false until a partner record
            // is found.
            var result = new IntercompanyClientStatusDto { DebCode = debCode ?? "", IsLinked = false };
            if (string.IsNullOrWhiteSpace(debCode))
            {
                result.Message = "DebCode is required.";
                return result;
            }

            try
            {
                using var localConn = _dbConnectionFactory.CreateConnection();

                var partner = await ResolvePartnerForClientAsync(localConn, debCode);
                if (partner == null)
                {
                    result.Message = $"Client '{debCode}' is not configured as an intercompany partner in Administration > Intercompany Setup.";
                    return result;
                }

                result.IsLinked = true;
                result.ClientSystem = partner.PartnerName;
                // The partner's own client code is preferred, with the requested code as fallback;
                // for example, an empty ClientCode with debCode "ABC" gives "ABC".
                result.ServerAccount = !string.IsNullOrWhiteSpace(partner.ClientCode) ? partner.ClientCode : debCode;
                // Shows the API URL in token mode and the target database name otherwise.
                result.WebDbServer = IsTokenApiMode(partner) ? (partner.ApiUrl ?? "") : (partner.TargetDatabase ?? "");

                if (IsTokenApiMode(partner))
                {
                    try
                    {
                        string baseUrl = (partner.ApiUrl ?? "").TrimEnd('/');
                        string endpoint = $"{baseUrl}/api/intercompany/v1/contracts";
                        
                        using var req = new HttpRequestMessage(HttpMethod.Get, endpoint);
                        // The key is sent both as a bearer token and in a custom header. Without a
                        // key the request goes out with no auth headers.
                        if (!string.IsNullOrWhiteSpace(partner.ApiKey))
                        {
                            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", partner.ApiKey.Trim());
                            req.Headers.Add("X-Intercompany-Token", partner.ApiKey.Trim());
                        }

                        var resp = await _httpClient.SendAsync(req);
                        if (resp.IsSuccessStatusCode)
                        {
                            string jsonRaw = await resp.Content.ReadAsStringAsync();
                            using var doc = JsonDocument.Parse(jsonRaw);
                            // A successful response with no "contracts" property falls through to
                            // the status-code message below. So a 200 can still be reported as
                            // "returned 200".
                            if (doc.RootElement.TryGetProperty("contracts", out var contractsElem))
                            {
                                var apiContracts = JsonSerializer.Deserialize<List<IntercompanyContractLookupDto>>(
                                    contractsElem.GetRawText(),
                                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                                );
                                // A JSON null array deserializes to null and is replaced by an
                                // empty list.
                                result.Contracts = apiContracts ?? new List<IntercompanyContractLookupDto>();
                                result.Message = $"Retrieved {result.Contracts.Count} active contracts via Token Handshake ({partner.PartnerName}).";
                                return result;
                            }
                        }

                        result.Message = $"Token API returned {(int)resp.StatusCode} when querying contracts from {partner.PartnerName}.";
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // Token-mode failures end here as warnings. They return without trying the
                        // Direct DB route or reaching the outer catch.
                        _logger.LogWarning(ex, "Token API contract lookup failed for {PartnerName}", partner.PartnerName);
                        result.Message = $"Token API connection failed: {ex.Message}";
                        return result;
                    }
                }

                // Any partner not in token mode is treated as Direct DB mode.
                string targetDb = (partner.TargetDatabase ?? "").Trim();
                if (string.IsNullOrWhiteSpace(targetDb))
                {
                    result.Message = $"Partner '{partner.PartnerName}' is set to Direct DB mode but no target database is specified.";
                    return result;
                }

                using var clientConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);

                // The token check must pass before any query runs, and its message is passed
                // through unchanged on failure. The third tuple element is not used.
                var (valid, message, _) = await ValidateTargetDatabaseTokenAsync(clientConn, partner.ApiKey, targetDb, "loads", partner);
                if (!valid)
                {
                    result.Message = message;
                    return result;
                }

                // Keeps only contracts with COMPLETED = 'N' whose client type is 0 or missing, and
                // drops clients whose name contains DIESEL or MAINTENANCE. Joins compare trimmed
                // codes so padded values still match. A contract with no client row keeps an empty
                // name.
                const string sql = @"
                        SELECT 
                            c.CONTRACTNO AS ContractNo,
                            c.CONTRACTNAME AS ContractName,
                            c.DEBCODE AS DebCode,
                            COALESCE(cl.DEB_NAME, '') AS DebName,
                            COALESCE(c.COMMODITIESNO, 0) AS CommoditiesNo,
                            COALESCE(comm.NAME, '') AS CommodityName,
                            COALESCE(c.SHORTDESC, '') AS ShortDesc
                        FROM contracts c
                        LEFT JOIN clients cl ON TRIM(cl.DEB_CODE) = TRIM(c.DEBCODE)
                        LEFT JOIN clients_info ci ON TRIM(ci.DEB_CODE) = TRIM(c.DEBCODE)
                        LEFT JOIN commodities comm ON comm.NO = c.COMMODITIESNO
                        WHERE c.COMPLETED = 'N'
                          AND COALESCE(ci.DEB_TYPE, 0) = 0
                          AND COALESCE(cl.DEB_NAME, '') NOT LIKE '%DIESEL%'
                          AND COALESCE(cl.DEB_NAME, '') NOT LIKE '%MAINTENANCE%'
                        ORDER BY c.CONTRACTNAME ASC;";
                var contracts = await clientConn.QueryAsync<IntercompanyContractLookupDto>(sql);
                var contractsList = contracts.ToList();
                result.Contracts = contractsList;

                result.Message = $"Retrieved {contractsList.Count} active contracts from {targetDb}.";
                return result;
            }
            catch (Exception ex)
            {
                // Errors from partner resolution, opening connections, validation or the Direct DB
                // query all arrive here.
                _logger.LogError(ex, "Error fetching client contracts for debCode {DebCode}", debCode);
                result.Message = $"Failed to connect to client system: {ex.Message}";
                return result;
            }
        }
    }
}
