/*
 * Resolves a client code to an intercompany partner record by trying several sources in a fixed
 * order and returning the first hit. The legacy clients row is read first; its server account then
 * becomes the carrier sub code for every later result. The lookups then go to active
 * intercompany_partners rows by client code, then by partner name or target database, then to
 * external_api_credentials. Last comes a record built from a linked legacy client. Errors at each
 * stage are swallowed or logged, so a failing table never stops the later stages.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Controllers;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class IntercompanyLoadService : IIntercompanyLoadService
    {
        private async Task<IntercompanyPartnerRecord> ResolvePartnerForClientAsync(IDbConnection conn, string debCode)
        {
            // A blank or whitespace-only code returns null before any query runs.
            if (string.IsNullOrWhiteSpace(debCode)) return null;
            // The code is trimmed because every query compares it against TRIM(column), so an
            // input of " C01 " still matches a stored "C01 ".
            string code = debCode.Trim();

            // 1) Buscar en tabla clients (legado) para ver si CLIENTLINKED = 'Y'
            dynamic legacyClient = null;
            // This starts empty rather than null, so the later IsNullOrWhiteSpace checks fall
            // through to the supplier or sub code when no legacy row exists.
            string legacyServerAccount = string.Empty;
            // Any failure here is silently ignored, which leaves legacyClient null and the account
            // empty. The partner lookups still run, but the final linked-client step can then
            // never apply.
            try
            {
                // LIMIT 1 without ORDER BY means that, if several rows share the code, whichever
                // row the database returns first is used.
                legacyClient = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT DEB_CODE, DEB_NAME, CLIENTLINKED, senddocauto, serverip, serverport,
                           serveruser, serverpassword, serveraccount, serversystem, webdbserver
                    FROM clients
                    WHERE TRIM(DEB_CODE) = @Code
                    LIMIT 1;", new { Code = code });
                
                if (legacyClient != null)
                {
                    legacyServerAccount = Convert.ToString(legacyClient.serveraccount ?? "").Trim();
                }
            }
            catch { }

            // 2) Buscar en la nueva tabla consolidada intercompany_partners
            string queryNew = @"
                SELECT 
                    id AS Id,
                    partner_name AS PartnerName,
                    partner_role AS PartnerRole,
                    client_code AS ClientCode,
                    supplier_code AS SupplierCode,
                    washbay_supplier_code AS WashbaySupplierCode,
                    connection_mode AS ConnectionMode,
                    target_database AS TargetDatabase,
                    server_host AS ServerHost,
                    server_port AS ServerPort,
                    server_user AS ServerUser,
                    server_password AS ServerPassword,
                    api_url AS ApiUrl,
                    api_key AS ApiKey,
                    api_secret AS ApiSecret,
                    auto_create_orders AS AutoCreateOrders,
                    auto_dispatch_loads AS AutoDispatchLoads,
                    is_active AS IsActive
                FROM intercompany_partners
                WHERE TRIM(client_code) = @Code
                  AND is_active = 'Y'
                LIMIT 1;";

            // Both partner queries share this try block, so an exception in the client-code query
            // also skips the alias query and moves straight on to the credentials table.
            try
            {
                var match = await conn.QueryFirstOrDefaultAsync<IntercompanyPartnerRecord>(queryNew, new { Code = code });
                if (match != null)
                {
                    // The legacy account wins only if it has non-space text. For example,
                    // serveraccount "  " trims to empty, so SupplierCode is used instead.
                    match.CarrierSubCode = !string.IsNullOrWhiteSpace(legacyServerAccount) ? legacyServerAccount : match.SupplierCode;
                    return match;
                }

                // 3) Como alternativa, buscar por partner_name o target_database
                string queryByAlias = @"
                    SELECT 
                        id AS Id,
                        partner_name AS PartnerName,
                        partner_role AS PartnerRole,
                        client_code AS ClientCode,
                        supplier_code AS SupplierCode,
                        washbay_supplier_code AS WashbaySupplierCode,
                        connection_mode AS ConnectionMode,
                        target_database AS TargetDatabase,
                        server_host AS ServerHost,
                        server_port AS ServerPort,
                        server_user AS ServerUser,
                        server_password AS ServerPassword,
                        api_url AS ApiUrl,
                        api_key AS ApiKey,
                        api_secret AS ApiSecret,
                        auto_create_orders AS AutoCreateOrders,
                        auto_dispatch_loads AS AutoDispatchLoads,
                        is_active AS IsActive
                    FROM intercompany_partners
                    WHERE (TRIM(partner_name) = @Code OR TRIM(target_database) = @Code)
                      AND is_active = 'Y'
                    LIMIT 1;";

                // This is reached only when no active row matched by client code. The same trimmed
                // code is then tried against partner_name or target_database.
                var matchByAlias = await conn.QueryFirstOrDefaultAsync<IntercompanyPartnerRecord>(queryByAlias, new { Code = code });
                if (matchByAlias != null)
                {
                    matchByAlias.CarrierSubCode = !string.IsNullOrWhiteSpace(legacyServerAccount) ? legacyServerAccount : matchByAlias.SupplierCode;
                    return matchByAlias;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and control continues to the next source instead of
                // returning.
                _logger.LogWarning("Error resolving partner from intercompany_partners for code {Code}: {Message}", code, ex.Message);
            }

            // 2.5) FALLBACK ZERO-CONF: Tabla external_api_credentials (esquema original legado)
            // Esta tabla contiene de manera nativa y estandarizada los API Tokens y ClientNames
            try
            {
                // One code can match any of three columns, including api_key, so a token value
                // passed as the code also resolves a partner.
                string queryExternal = @"
                    SELECT 
                        id,
                        sub_code AS SubCode,
                        client_name AS ClientName,
                        api_key AS ApiKey,
                        api_secret_raw AS ApiSecret,
                        is_active AS IsActive
                    FROM external_api_credentials
                    WHERE (TRIM(sub_code) = @Code OR TRIM(client_name) = @Code OR TRIM(api_key) = @Code)
                      AND is_active = 'Y'
                    LIMIT 1;";

                // The row is dynamic, so members are read by the SQL aliases (SubCode,
                // ClientName), and by the bare column name id, which has no alias.
                var matchExt = await conn.QueryFirstOrDefaultAsync<dynamic>(queryExternal, new { Code = code });
                if (matchExt != null)
                {
                    // A null sub code falls back to the searched code, and that value fills both
                    // ClientCode and SupplierCode below.
                    string resolvedSubCode = Convert.ToString(matchExt.SubCode ?? code);
                    
                    // Construimos un objeto virtual IntercompanyPartnerRecord en caliente
                    var virtualPartner = new IntercompanyPartnerRecord
                    {
                        Id = (int)matchExt.id,
                        PartnerName = Convert.ToString(matchExt.ClientName ?? code),
                        PartnerRole = "EXTERNAL_API",
                        ClientCode = resolvedSubCode,
                        SupplierCode = resolvedSubCode,
                        CarrierSubCode = !string.IsNullOrWhiteSpace(legacyServerAccount) ? legacyServerAccount : resolvedSubCode,
                        ConnectionMode = "TOKEN_API", // Forzamos el uso de la API Token nativa
                        ApiKey = Convert.ToString(matchExt.ApiKey ?? ""),
                        ApiSecret = Convert.ToString(matchExt.ApiSecret ?? ""),
                        AutoCreateOrders = "Y",
                        AutoDispatchLoads = "Y",
                        IsActive = "Y"
                    };
                    // This record is built in memory, with Id taken from the credentials table and
                    // ConnectionMode fixed to TOKEN_API; no intercompany_partners row stands
                    // behind it.
                    return virtualPartner;
                }
            }
            catch (Exception ex)
            {
                // When a credentials lookup fails, the linked legacy client below can still
                // produce a result.
                _logger.LogWarning("Error resolving partner from external_api_credentials for code {Code}: {Message}", code, ex.Message);
            }

            // 3) Fallback directo Zero-Conf: Si el cliente existe en legado como 'Y', auto-descubrimos su base de datos
            if (legacyClient != null && Convert.ToString(legacyClient.CLIENTLINKED ?? "N").Trim().ToUpperInvariant() == "Y")
            {
                // The target database is derived from the legacy webdbserver and serversystem
                // values; an empty result means no record is built.
                string resolvedDb = ResolveLegacyTargetDatabase(Convert.ToString(legacyClient.webdbserver ?? ""), Convert.ToString(legacyClient.serversystem ?? ""));
                if (!string.IsNullOrWhiteSpace(resolvedDb))
                {
                    // A null DEB_NAME falls back to the code. If the trimmed name is still blank,
                    // the partner is named after the resolved database instead.
                    string legacyName = Convert.ToString(legacyClient.DEB_NAME ?? code).Trim();
                    return new IntercompanyPartnerRecord
                    {
                        Id = 0,
                        PartnerName = !string.IsNullOrWhiteSpace(legacyName) ? legacyName : resolvedDb,
                        PartnerRole = "LEGACY_CLIENT_LINK",
                        ClientCode = code,
                        SupplierCode = legacyServerAccount,
                        CarrierSubCode = legacyServerAccount,
                        ConnectionMode = "DIRECT_DB",
                        TargetDatabase = resolvedDb,
                        AutoCreateOrders = "Y",
                        AutoDispatchLoads = "Y",
                        IsActive = "Y"
                    };
                }
            }

            // Null is returned when nothing matched, including when a legacy client exists but
            // CLIENTLINKED is not "Y" or no database could be resolved.
            return null;
        }
    }
}
