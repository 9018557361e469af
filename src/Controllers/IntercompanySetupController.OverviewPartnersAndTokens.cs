/*
 * Serves the intercompany setup screen: a combined overview, the list of trading partners, and the
 * creation, listing and revocation of pairing tokens. Each action opens its own connection and
 * awaits EnsurePartnerTableExistsAsync on it before touching intercompany_partners or
 * intercompany_tokens. Stored secrets are masked in SQL before they reach the response, and a full
 * token value is returned only by the call that generates it. Each action catches any exception,
 * logs it, and answers 500 with the exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System.Security.Cryptography;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Intercompany Setup and Trading Partners Controller.
    /// Manages supplier/client trading partnerships and intercompany pairing tokens.
    /// </summary>
    public partial class IntercompanySetupController : ControllerBase
    {
        /// <summary>
        /// Builds one payload with the tenant identity, local clients and suppliers, configured
        /// partners and row counts from related tables, so the page can load with a single request.
        /// </summary>
        [HttpGet("overview")]
        public async Task<IActionResult> GetOverview()
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                await EnsurePartnerTableExistsAsync(conn);

                // 1. Get current active database name and company name
                var currentDb = _dbConnectionFactory.DatabaseName;
                // Fallback name, kept when companyinfo is missing, has no row, has a blank name,
                // or the query throws.
                string currentCompanyName = "TalnoMex Tenant";
                try
                {
                    var companyInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT COALESCE(COMPANYNAME, '') AS coname FROM companyinfo LIMIT 1;");
                    if (companyInfo != null && !string.IsNullOrWhiteSpace(companyInfo.coname))
                    {
                        currentCompanyName = companyInfo.coname;
                    }
                }
                catch { }

                // 2. Build the list of other databases
                var availableDatabases = new List<string>();
                try
                {
                    var dbList = Array.Empty<string>();
                    var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "information_schema", "mysql", "performance_schema", "sys" };
                    
                    availableDatabases = dbList
                        .Where(d => !excluded.Contains(d) && !string.Equals(d, currentDb, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(d => d)
                        .ToList();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Could not query SHOW DATABASES: {Message}", ex.Message);
                    availableDatabases = new List<string>();
                }

                // 3. Get Local Clients (DEB_TYPE = 0, exclude Diesel and Maintenance from the dropdown)
                var clientsQuery = await conn.QueryAsync<dynamic>(@"
                    SELECT cl.DEB_CODE AS debCode, cl.DEB_NAME AS debName, COALESCE(cl.CLIENTLINKED, 'N') AS clientLinked,
                           COALESCE(cl.serversystem, '') AS serverSystem, COALESCE(cl.serveraccount, '') AS serverAccount,
                           COALESCE(cl.webdbserver, '') AS webDbServer
                    FROM clients cl
                    LEFT JOIN clients_info ci ON TRIM(ci.DEB_CODE) = TRIM(cl.DEB_CODE)
                    WHERE COALESCE(ci.DEB_TYPE, 0) = 0
                      AND cl.DEB_NAME NOT LIKE '%DIESEL%'
                      AND cl.DEB_NAME NOT LIKE '%MAINTENANCE%'
                    ORDER BY cl.DEB_NAME ASC;");
                // The LEFT JOIN with COALESCE(ci.DEB_TYPE, 0) = 0 keeps clients that have no
                // clients_info row, treating them as type 0. Codes are trimmed on both sides so
                // padded values still match.
                var clients = clientsQuery.ToList();

                // 4. Get Local Suppliers
                var suppliersQuery = await conn.QueryAsync<dynamic>(@"
                    SELECT CRNUMBER AS supplierCode, CRNAME AS supplierName, COALESCE(SUBTYPES, 0) AS subTypes, COALESCE(ownfleetpricing, 'N') AS ownFleetPricing
                    FROM subgeneralinfo 
                    ORDER BY CRNAME ASC;");
                // Suppliers are not filtered, and a NULL SUBTYPES or ownfleetpricing is returned
                // as 0 or 'N'.
                var suppliers = suppliersQuery.ToList();

                // 5. Get Partners
                var partnersQuery = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        p.id, p.partner_name, p.partner_role, p.client_code, p.supplier_code, p.washbay_supplier_code,
                        p.connection_mode, p.target_database, p.server_host, p.server_port, p.server_user,
                        CASE WHEN p.server_password IS NOT NULL AND p.server_password != '' THEN '••••••••' ELSE '' END AS server_password,
                        p.api_url, p.api_key,
                        CASE WHEN p.api_secret IS NOT NULL AND p.api_secret != '' THEN '••••••••' ELSE '' END AS api_secret,
                        p.auto_create_orders, p.auto_dispatch_loads,
                        p.is_active, p.last_sync_date, p.last_sync_status, p.created_at, p.updated_at,
                        COALESCE(s.ownfleetpricing, 'N') AS own_fleet_pricing
                    FROM intercompany_partners p
                    LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(p.supplier_code)
                    ORDER BY p.id DESC;");
                // Passwords and API secrets come back as a fixed bullet string when set and as an
                // empty string when not, so the client can tell whether a value exists without
                // seeing it. own_fleet_pricing falls back to 'N' when no supplier row matches the
                // trimmed supplier_code.
                var partners = partnersQuery.ToList();

                // 6. Get summary stats
                int totalFuelDepots = 0;
                try { totalFuelDepots = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM diesel_depots;"); } catch { }

                int totalSyncedStDepots = 0;
                try { totalSyncedStDepots = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM st_depots;"); } catch { }

                int totalContracts = 0;
                try { totalContracts = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM contracts;"); } catch { }

                int totalWashbayDepots = 0;
                try { totalWashbayDepots = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM washbay_depots;"); } catch { }

                int totalLoads = 0;
                try { totalLoads = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM loads;"); } catch { }

                // In the summary, a partner whose is_active is NULL counts as active, because the
                // NULL becomes "Y" before the comparison. Any value other than "Y", such as "N",
                // counts as inactive.
                return Ok(new
                {
                    success = true,
                    currentDb,
                    currentCompanyName,
                    availableDatabases,
                    clients,
                    suppliers,
                    partners,
                    summary = new
                    {
                        configuredPartners = partners.Count,
                        activePartners = partners.Count(p => Convert.ToString(p.is_active ?? "Y") == "Y"),
                        syncedFuelDepots = totalFuelDepots,
                        syncedStDepots = totalSyncedStDepots,
                        managedContracts = totalContracts,
                        syncedWashbayDepots = totalWashbayDepots,
                        centralizedLoads = totalLoads
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get intercompany setup overview");
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Returns partners with a different column set from the overview: partner_role is renamed
        /// partner_type, the auto-send flags are included, and each row carries the number of
        /// st_depots rows whose trimmed suppliercode matches its supplier_code.
        /// </summary>
        [HttpGet("partners")]
        public async Task<IActionResult> GetPartners()
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                await EnsurePartnerTableExistsAsync(conn);

                // An api_key longer than 10 characters shows its first 8 and last 4 with "..."
                // between them, so a 32-character key becomes 15 characters. A key of 1 to 10
                // characters becomes eight asterisks, and a NULL or empty key becomes an empty
                // string.
                var partnersQuery = await conn.QueryAsync<dynamic>(@"
                    SELECT p.id, p.partner_name, p.partner_role AS partner_type, p.client_code, p.supplier_code, p.washbay_supplier_code,
                           p.connection_mode, p.target_database, p.api_url,
                           CASE WHEN p.api_key IS NOT NULL AND LENGTH(p.api_key) > 10 THEN CONCAT(LEFT(p.api_key, 8), '...', RIGHT(p.api_key, 4))
                                WHEN p.api_key IS NOT NULL AND p.api_key != '' THEN '********'
                                ELSE '' END AS api_key,
                           CASE WHEN p.api_secret IS NOT NULL AND p.api_secret != '' THEN '********' ELSE '' END AS api_secret,
                           p.auto_send_loads, p.auto_send_diesel, p.auto_send_washbay, p.auto_accept_invoices,
                           p.is_active, p.last_sync_date, p.created_at, p.updated_at,
                           (SELECT COUNT(*) FROM st_depots sd WHERE TRIM(sd.suppliercode) = TRIM(p.supplier_code)) AS synced_depots_count
                    FROM intercompany_partners p
                    ORDER BY p.id DESC;");

                return Ok(new { success = true, partners = partnersQuery.ToList() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get intercompany partners");
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Lists every token, revoked and expired ones included, newest id first. Callers decide
        /// what counts as usable from is_active and expires_at.
        /// </summary>
        [HttpGet("tokens")]
        public async Task<IActionResult> GetTokens()
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                await EnsurePartnerTableExistsAsync(conn);

                // Unlike the partner key masking, every value of 12 characters or fewer, NULL
                // included, becomes eight asterisks. A generated 60-character token shows
                // "st_live_", then "...", then its last 4 hex digits.
                var tokensQuery = await conn.QueryAsync<dynamic>(@"
                    SELECT id, token_label,
                           CASE WHEN token_value IS NOT NULL AND LENGTH(token_value) > 12 THEN CONCAT(LEFT(token_value, 8), '...', RIGHT(token_value, 4))
                                ELSE '********' END AS token_value,
                           partner_company, supplier_code, client_code,
                           scope, is_active, expires_at, last_used_at, created_at
                    FROM intercompany_tokens
                    ORDER BY id DESC;");

                return Ok(new { success = true, tokens = tokensQuery.ToList() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get intercompany tokens");
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Creates a pairing token, stores it active, and returns the full value. This response is
        /// the only one in these actions that contains the unmasked token.
        /// </summary>
        [HttpPost("generate-token")]
        public async Task<IActionResult> GenerateToken([FromBody] GenerateIntercompanyTokenDto dto)
        {
            // The label is the only required field. Every other DTO field is optional and gets a
            // default below.
            if (dto == null || string.IsNullOrWhiteSpace(dto.TokenLabel))
            {
                return BadRequest(new { success = false, message = "Token Label or Partner Description is required." });
            }

            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                await EnsurePartnerTableExistsAsync(conn);

                // Generate cryptographically secure Intercompany Pairing Token
                var tokenGuid = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                // 24 random bytes become 48 lowercase hex characters, so with the 12-character
                // prefix every token is 60 characters long. That is above the 12-character
                // threshold the token list uses for partial display.
                var tokenValue = $"st_live_tok_{tokenGuid}";

                // A missing, zero or negative ExpiresInDays stores NULL, meaning no expiry. With
                // 30, the token expires 30 days after the current UTC time.
                DateTime? expiresAt = dto.ExpiresInDays.HasValue && dto.ExpiresInDays.Value > 0
                    ? DateTime.UtcNow.AddDays(dto.ExpiresInDays.Value)
                    : null;

                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection, so the returned id is the row just inserted.
                var sql = @"
                    INSERT INTO intercompany_tokens 
                        (token_label, token_value, partner_company, supplier_code, client_code, scope, is_active, expires_at, created_by)
                    VALUES 
                        (@TokenLabel, @TokenValue, @PartnerCompany, @SupplierCode, @ClientCode, @Scope, 'Y', @ExpiresAt, @CreatedBy);
                    SELECT LAST_INSERT_ID();";

                // Optional text fields are trimmed and stored as empty strings rather than NULL. A
                // blank scope becomes "loads,diesel,washbays", and CreatedBy falls back to
                // "Administrator" when no identity name is available.
                var tokenId = await conn.ExecuteScalarAsync<int>(sql, new
                {
                    TokenLabel = dto.TokenLabel.Trim(),
                    TokenValue = tokenValue,
                    PartnerCompany = dto.PartnerCompany?.Trim() ?? "",
                    SupplierCode = dto.SupplierCode?.Trim() ?? "",
                    ClientCode = dto.ClientCode?.Trim() ?? "",
                    Scope = string.IsNullOrWhiteSpace(dto.Scope) ? "loads,diesel,washbays" : dto.Scope.Trim(),
                    ExpiresAt = expiresAt,
                    CreatedBy = User?.Identity?.Name ?? "Administrator"
                });

                // The token row is already written here, so an audit failure is swallowed and does
                // not turn a successful creation into a 500.
                try { await _auditService.LogAsync("IntercompanyToken", tokenId.ToString(), "CREATE", HttpContext, null, null, "Generated intercompany pairing token: " + dto.TokenLabel); } catch { }

                // tokenLabel is echoed as sent, untrimmed, while the stored label is trimmed.
                return Ok(new
                {
                    success = true,
                    message = "Secure Intercompany Pairing Token generated successfully!",
                    tokenId = tokenId,
                    tokenValue = tokenValue,
                    tokenLabel = dto.TokenLabel,
                    expiresAt = expiresAt
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to generate pairing token");
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Revocation only sets is_active to 'N' and keeps the row, so the token still appears in
        /// the token list. Repeating the call on the same id leaves it unchanged.
        /// </summary>
        [HttpPost("revoke-token/{id}")]
        public async Task<IActionResult> RevokeToken(int id)
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                await EnsurePartnerTableExistsAsync(conn);

                // The affected row count is not checked, so an id that matches no token still
                // returns success.
                await conn.ExecuteAsync("UPDATE intercompany_tokens SET is_active = 'N' WHERE id = @Id;", new { Id = id });

                // As with token creation, the audit entry is best-effort and cannot undo the
                // revocation already written.
                try { await _auditService.LogAsync("IntercompanyToken", id.ToString(), "REVOKE", HttpContext, null, null, $"Revoked pairing token ID #{id}"); } catch { }

                return Ok(new { success = true, message = "Pairing token revoked successfully." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to revoke token");
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }
    }
}
